/*
 * COM callback queried while writing an archive: for each item it asks for update info, property
 * values and an input stream, then reports the result, and every method returns a raw int status
 * code.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using SevenZipSharper.Interop.Streams;

namespace SevenZipSharper.Interop.Archive;

[Guid("23170F69-40C1-278A-0000-000600800000")]
[GeneratedComInterface(StringMarshalling = StringMarshalling.Utf16)]
internal partial interface IArchiveUpdateCallback : IProgress
{
	[PreserveSig]
	int GetUpdateItemInfo(uint index, nint newData, nint newProperties, nint indexInArchive);

	[PreserveSig]
	int GetProperty(uint index, ItemPropId propId, ref PropVariant value);

	[PreserveSig]
	int GetStream(uint index, out ISequentialInStream inStream);

	[PreserveSig]
	int SetOperationResult(OperationResult result);
}
