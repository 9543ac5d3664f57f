/*
 * Holds the wrapped Stream for the COM stream adapters and implements their shared Seek,
 * translating origin codes and reporting the new position through a caller-supplied pointer.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace SevenZipSharper.Interop.Streams;

internal abstract class SeekableStreamAdapterBase
{
	protected readonly Stream _stream;

	protected SeekableStreamAdapterBase(Stream stream)
	{
		_stream = stream;
	}

	protected int SeekStream(long offset, uint seekOrigin, nint newPosition)
	{
		// Codes 0, 1 and 2 match SeekOrigin Begin, Current and End; any other code is rejected.
		if (seekOrigin > 2)
		{
			if (newPosition != IntPtr.Zero)
			{
				Marshal.WriteInt64(newPosition, 0L);
			}
			return Hresults.InvalidArg;
		}
		try
		{
			long npos = _stream.Seek(offset, (SeekOrigin)(int)seekOrigin);
			if (newPosition != IntPtr.Zero)
			{
				Marshal.WriteInt64(newPosition, npos);
			}
			return 0;
		}
		catch (Exception)
		{
			// A non-null position pointer always receives a value, which is 0 on any failure.
			if (newPosition != IntPtr.Zero)
			{
				Marshal.WriteInt64(newPosition, 0L);
			}
			return Hresults.Fail;
		}
	}
}
