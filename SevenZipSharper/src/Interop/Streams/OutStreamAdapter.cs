/*
 * Exposes a .NET Stream to native code as a seekable, resizable COM output stream, turning errors
 * from the stream into failure codes instead of exceptions.
 */
using System;
using System.IO;
using System.Runtime.InteropServices.Marshalling;

namespace SevenZipSharper.Interop.Streams;

[GeneratedComClass]
internal sealed partial class OutStreamAdapter : SeekableStreamAdapterBase, IOutStream, ISequentialOutStream
{
	internal OutStreamAdapter(Stream stream)
		: base(stream)
	{
	}

	int ISequentialOutStream.Write(byte[] data, uint size, out uint processedSize)
	{
		// Sizes beyond int.MaxValue cannot be passed to Stream.Write and are refused.
		if (size > int.MaxValue)
		{
			processedSize = 0u;
			return Hresults.InvalidArg;
		}
		try
		{
			_stream.Write(data, 0, (int)size);
			processedSize = size;
			return 0;
		}
		catch (Exception)
		{
			processedSize = 0u;
			return Hresults.Fail;
		}
	}

	int IOutStream.Seek(long offset, uint seekOrigin, nint newPosition)
	{
		return SeekStream(offset, seekOrigin, newPosition);
	}

	int IOutStream.SetSize(ulong newSize)
	{
		try
		{
			// SetSize maps to SetLength, which may extend or truncate the stream.
			_stream.SetLength((long)newSize);
			return 0;
		}
		catch (Exception)
		{
			return Hresults.Fail;
		}
	}
}
