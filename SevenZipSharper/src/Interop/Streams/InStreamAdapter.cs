/*
 * Exposes a .NET Stream to native code as a seekable COM input stream, with seeking shared through
 * the base class.
 */
using System;
using System.IO;
using System.Runtime.InteropServices.Marshalling;

namespace SevenZipSharper.Interop.Streams;

[GeneratedComClass]
internal sealed partial class InStreamAdapter : SeekableStreamAdapterBase, IInStream, ISequentialInStream
{
	internal InStreamAdapter(Stream stream)
		: base(stream)
	{
	}

	int ISequentialInStream.Read(byte[] data, uint size, out uint processedSize)
	{
		// Stream.Read takes an int count, so larger sizes are refused.
		if (size > int.MaxValue)
		{
			processedSize = 0u;
			return Hresults.InvalidArg;
		}
		try
		{
			// Read may return fewer bytes than asked; processedSize reports the actual count,
			// which is 0 at end of stream.
			processedSize = (uint)_stream.Read(data, 0, (int)size);
			return 0;
		}
		catch (Exception)
		{
			processedSize = 0u;
			return Hresults.Fail;
		}
	}

	int IInStream.Seek(long offset, uint seekOrigin, nint newPosition)
	{
		return SeekStream(offset, seekOrigin, newPosition);
	}
}
