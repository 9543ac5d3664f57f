/*
 * COM input stream interface that adds Seek to sequential reading and passes the new position back
 * through a raw pointer argument.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace SevenZipSharper.Interop.Streams;

[Guid("23170F69-40C1-278A-0000-000300030000")]
[GeneratedComInterface(StringMarshalling = StringMarshalling.Utf16)]
internal partial interface IInStream : ISequentialInStream
{
	[PreserveSig]
	int Seek(long offset, uint seekOrigin, nint newPosition);
}
