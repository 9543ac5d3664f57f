using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace SevenZipSharper.Interop.Archive;

[Guid("23170F69-40C1-278A-0000-000000050000")]
[GeneratedComInterface(StringMarshalling = StringMarshalling.Utf16)]
internal partial interface IProgress
{
	[PreserveSig]
	int SetTotal(ulong total);

	/// <summary>completeValue points to the 64-bit count done so far; it may be null.</summary>
	[PreserveSig]
	int SetCompleted(nint completeValue);
}
