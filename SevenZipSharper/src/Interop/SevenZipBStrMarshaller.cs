/*
 * Custom marshaller that lets source-generated interop pass strings as BSTRs through SevenZipBStr,
 * mapping null to a null pointer and back, and freeing through the same helper.
 */
using System.Runtime.InteropServices.Marshalling;

namespace SevenZipSharper.Interop;

[CustomMarshaller(typeof(string), MarshalMode.Default, typeof(SevenZipBStrMarshaller))]
internal static class SevenZipBStrMarshaller
{
	public static unsafe ushort* ConvertToUnmanaged(string? managed)
	{
		if (managed != null)
		{
			return (ushort*)(void*)SevenZipBStr.Alloc(managed);
		}
		return null;
	}

	public static unsafe string? ConvertToManaged(ushort* unmanaged)
	{
		return SevenZipBStr.Read((nint)unmanaged);
	}

	public static unsafe void Free(ushort* unmanaged)
	{
		SevenZipBStr.Free((nint)unmanaged);
	}
}
