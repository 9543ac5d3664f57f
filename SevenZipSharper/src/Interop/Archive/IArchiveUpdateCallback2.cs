/*
 * Extends the update callback for multi-volume output by asking for a volume's size and a seekable
 * output stream for each volume.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using SevenZipSharper.Interop.Streams;

namespace SevenZipSharper.Interop.Archive;

[Guid("23170F69-40C1-278A-0000-000600820000")]
[GeneratedComInterface(StringMarshalling = StringMarshalling.Utf16)]
internal partial interface IArchiveUpdateCallback2 : IArchiveUpdateCallback
{
	[PreserveSig]
	int GetVolumeSize(uint index, nint size);

	[PreserveSig]
	int GetVolumeStream(uint index, out IOutStream volumeStream);
}
