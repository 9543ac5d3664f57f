/*
 * Extension methods on path strings that measure directories through LongPathDirectory: a size
 * that falls back to zero for a missing directory, an emptiness test, and a zero-byte test.
 */
using ZalnoRia.Core.Windows.IO.LongPath;

using System.Threading;
namespace ZalnoRia.Core.Windows.IO;

public static class DirectoryExtensions
{
	public static long GetDirectorySizeApi(this string fullPath, CancellationToken ct = default)
	{
		return fullPath.DirectoryExists()
			? (long) LongPathDirectory.GetDirectorySize(fullPath, true, ct)
			: 0;
	}

	public static bool IsDirectoryEmpty(this string path)
	{
		// Any() stops at the first entry enumerated.
		return !LongPathDirectory.EnumerateFileSystemEntries(path, true).Any();
	}

	public static bool IsDirectoryNoSize(this string path, bool checkFolders = true)
	{

		ulong length = LongPathDirectory.GetDirectorySize(path, false);

		if (length != 0)
		{
			return false;
		}

		if (!checkFolders)
		{
			return true;
		}

		IEnumerable<string> dirs = LongPathDirectory.GetFolders(path, false);
		// Each immediate subfolder is tested with checkFolders false, so checking goes only one
		// level below path.
		foreach (string dir in dirs)
		{
			if (dir.IsDirectoryNoSize(false) == false)
			{
				return false;
			}
		}

		return true;
	}

}
