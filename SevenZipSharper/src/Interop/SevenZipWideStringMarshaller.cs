/*
 * Custom marshaller for strings passed as zero-terminated wide strings, handing allocation,
 * reading and freeing to SevenZipWideString; a null string maps to a null pointer and back.
 */
using System.Runtime.InteropServices.Marshalling;

namespace SevenZipSharper.Interop;

[CustomMarshaller(typeof(string), MarshalMode.Default, typeof(SevenZipWideStringMarshaller))]
internal static class SevenZipWideStringMarshaller
{
	public static unsafe char* ConvertToUnmanaged(string? managed)
	{
		if (managed != null)
		{
			return (char*)(void*)SevenZipWideString.Alloc(managed);
		}
		return null;
	}

	public static unsafe string? ConvertToManaged(char* unmanaged)
	{
		return SevenZipWideString.Read((nint)unmanaged);
	}

	public static unsafe void Free(char* unmanaged)
	{
		SevenZipWideString.Free((nint)unmanaged);
	}
}
