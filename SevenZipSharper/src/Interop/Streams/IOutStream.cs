/*
 * COM output stream interface that adds Seek and SetSize to sequential writing, so the engine can
 * move within the output and resize it.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace SevenZipSharper.Interop.Streams;

[Guid("23170F69-40C1-278A-0000-000300040000")]
[GeneratedComInterface(StringMarshalling = StringMarshalling.Utf16)]
internal partial interface IOutStream : ISequentialOutStream
{
	[PreserveSig]
	int Seek(long offset, uint seekOrigin, nint newPosition);

	[PreserveSig]
	int SetSize(ulong newSize);
}
