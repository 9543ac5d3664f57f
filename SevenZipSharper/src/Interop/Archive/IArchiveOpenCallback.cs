using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace SevenZipSharper.Interop.Archive;

/// <summary>files and bytes point to 64-bit counts; either may be null.</summary>
[Guid("23170F69-40C1-278A-0000-000600100000")]
[GeneratedComInterface(StringMarshalling = StringMarshalling.Utf16)]
internal partial interface IArchiveOpenCallback
{
	[PreserveSig]
	int SetTotal(nint files, nint bytes);

	[PreserveSig]
	int SetCompleted(nint files, nint bytes);
}
