/*
 * COM callback passed when opening an archive: it ignores open progress and supplies the optional
 * password given at construction.
 */
using System.Runtime.InteropServices.Marshalling;
using SevenZipSharper.Interop;
using SevenZipSharper.Interop.Archive;

namespace SevenZipSharper.Extraction;

[GeneratedComClass]
internal sealed partial class ArchiveOpenHandler : IArchiveOpenCallback, IPasswordProvider
{
	private readonly string? _password;

	internal ArchiveOpenHandler(string? password = null)
	{
		_password = password;
	}

	int IArchiveOpenCallback.SetTotal(nint files, nint bytes)
	{
		return 0;
	}

	int IArchiveOpenCallback.SetCompleted(nint files, nint bytes)
	{
		return 0;
	}

	int IPasswordProvider.GetPassword(out string password)
	{
		password = _password ?? string.Empty;
		// Returns 1 with an empty string when no password was given, and 0 when one was.
		return _password == null ? 1 : 0;
	}
}
