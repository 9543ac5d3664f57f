/*
 * COM callback the archive engine calls during extraction to get an output stream for each item,
 * announce each operation and report its result; PreserveSig keeps each int return as the raw
 * status code.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using SevenZipSharper.Interop.Streams;

namespace SevenZipSharper.Interop.Archive;

[Guid("23170F69-40C1-278A-0000-000600200000")]
[GeneratedComInterface(StringMarshalling = StringMarshalling.Utf16)]
internal partial interface IArchiveExtractCallback : IProgress
{
	[PreserveSig]
	int GetStream(uint index, out ISequentialOutStream outStream, AskMode askExtractMode);

	[PreserveSig]
	int PrepareOperation(AskMode askExtractMode);

	[PreserveSig]
	int SetOperationResult(OperationResult result);
}
