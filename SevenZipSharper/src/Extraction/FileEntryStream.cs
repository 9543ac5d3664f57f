/*
 * Writes one extracted entry to a file on disk as a COM output stream, creating missing parent
 * directories and replacing any existing file. After each write a shared pacer decides whether to
 * force the data to disk, and Dispose closes the file.
 */
using System;
using System.IO;
using System.Runtime.InteropServices.Marshalling;
using SevenZipSharper.Interop.Streams;

namespace SevenZipSharper.Extraction;

[GeneratedComClass]
internal sealed partial class FileEntryStream : ISequentialOutStream, IDisposable
{
	private readonly FileStream _file;

	private readonly IWriteFlushPacer _flushPacer;

	internal FileEntryStream(string fullPath, IWriteFlushPacer flushPacer)
	{
		string? directory = Path.GetDirectoryName(fullPath);
		if (!string.IsNullOrEmpty(directory))
		{
			Directory.CreateDirectory(directory);
		}
		_file = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.None);
		_flushPacer = flushPacer;
	}

	public int Write(byte[] data, uint size, out uint processedSize)
	{
		processedSize = 0u;
		try
		{
			_file.Write(data, 0, (int)size);
			processedSize = size;
			if (_flushPacer.ShouldFlush(size))
			{
				_file.Flush(flushToDisk: true);
			}
			return 0;
		}
		catch (Exception)
		{
			// Any write or flush error is reported as failure, with processedSize left at 0.
			return Hresults.Fail;
		}
	}

	public void Dispose()
	{
		_file.Dispose();
	}
}
