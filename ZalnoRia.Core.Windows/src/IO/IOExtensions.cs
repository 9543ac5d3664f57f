/*
 * Extension helpers that recreate a directory empty, delete a file even when read-only, parse
 * two-part lines into a dictionary, check path strings, and hash file contents as lowercase hex.
 */
using System.Diagnostics;
using static ZalnoRia.Core.FileHelper;

namespace ZalnoRia.Core.Windows.IO;

public static class IOExtensions
{
	/// <summary>
	/// Any existing contents are removed recursively before creating, so the directory ends up
	/// existing and empty.
	/// </summary>
	public static void Recreate(this DirectoryInfo dir)
	{
		if (dir.Exists)
			dir.Delete(recursive: true);

		dir.Create();
	}

	public static void Delete(this FileInfo file, bool throwIfNotExist = false)
	{
		if (file.Exists)
		{
			// On Windows, deleting a read-only file throws, so the attribute is cleared first.
			if (file.IsReadOnly)
				file.Attributes = FileAttributes.Normal;

			file.Delete();
		}
		else
		{
			if (throwIfNotExist)
				throw new FileNotFoundException($"File not found: {file.FullName}.");
		}
	}

	public static IDictionary<string, string> ReadDictionary(this FileInfo file, string separators)
	{
		var kvpStrings = new System.Collections.Generic.Dictionary<string, string>();
		var items = File.ReadAllLines(file.FullName);
		var sepChars = separators.ToCharArray();

		foreach (var item in items)
		{
			// Adjacent separators collapse, so "a==b" with "=" yields ["a","b"]; lines giving any
			// other count are skipped.
			var kvpString = item.TrimEnd().Split(sepChars, StringSplitOptions.RemoveEmptyEntries);

			// A repeated key makes Add throw.
			if (kvpString.Length == 2)
				kvpStrings.Add(kvpString[0], kvpString[1]);
		}

		return kvpStrings;
	}

	public static bool IsValidFilePath(this string path, bool checkRooted)
	{
		if (checkRooted && !Path.IsPathRooted(path))
			return false;

		return (!string.IsNullOrWhiteSpace(path) && path.IndexOfAny(Path.GetInvalidPathChars()) == -1);
	}

	public static string CalculateMD5(this string filename)
	{
		using var md5 = System.Security.Cryptography.MD5.Create();
		using var stream = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read);

		// BitConverter yields "AB-CD-…", which becomes 32 lowercase hex characters.
		return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
	}
}
