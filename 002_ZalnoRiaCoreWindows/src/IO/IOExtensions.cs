using System.Diagnostics;
using static ZalnoRia.Core.Windows.FileHelper;

namespace ZalnoRia.Core.Windows.IO;

public static class IOExtensions
{
	public static void Recreate(this DirectoryInfo dir)
	{
		// Deletes the whole tree, contents included, before creating it empty.
		if (dir.Exists)
			dir.Delete(recursive: true);

		dir.Create();
	}

	public static void Delete(this FileInfo file, bool throwIfNotExist = false)
	{
		if (file.Exists)
		{
			// Clearing the read-only attribute first, since FileInfo.Delete fails on a read-only
			// file.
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
			// Only trailing whitespace is trimmed, so leading spaces stay in the first part.
			var kvpString = item.TrimEnd().Split(sepChars, StringSplitOptions.RemoveEmptyEntries);

			if (kvpString.Length == 2)
				kvpStrings.Add(kvpString[1], kvpString[0]);
		}

		return kvpStrings;
	}

	public static bool IsValidFilePath(this string path, bool checkRooted)
	{
		// The rooted check runs before the null check, so a null path with checkRooted returns
		// false here.
		if (checkRooted && !Path.IsPathRooted(path))
			return false;

		return (!string.IsNullOrWhiteSpace(path) && path.IndexOfAny(Path.GetInvalidPathChars()) == -1);
	}

	public static FileVersionInfo? GetVersionInfo(this string filename)
	{
		if (!FileExists(filename, false, "File doesn't exist."))
			return null;

		return FileVersionInfo.GetVersionInfo(filename);
	}

	public static string CalculateMD5(this string filename)
	{
		using var md5 = System.Security.Cryptography.MD5.Create();
		using var stream = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read);

		// Hex digits with dashes removed, lowercased: 32 characters for the 16-byte hash.
		return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
	}

	public static Version? GetFileVersion(this string filename, bool getFullVersion = false, bool productVersion = false)
	{
		return GetFileVersion(GetVersionInfo(filename), getFullVersion, productVersion);
	}

	public static Version? GetFileVersion(this FileVersionInfo? fvi, bool getFullVersion = false, bool productVersion = false)
	{
		if (fvi == null)
			return null;

		string? version;

		if (!productVersion)
		{
			if (!string.IsNullOrWhiteSpace(fvi.FileVersion))
				version = fvi.FileVersion;
			else
				version = fvi.ProductVersion;
		}
		else
		{
			if (!string.IsNullOrWhiteSpace(fvi.ProductVersion))
				version = fvi.ProductVersion;
			else
				version = fvi.FileVersion;
		}

		if (version != null)
			version = version.Replace(',', '.').Trim();

		// The parsed string version is kept, and below it is replaced only by a greater version
		// built from the numeric parts.
		Version? result = version.ToVersion(getFullVersion);
		// When productVersion is set, the string version already fills productVer, so the numeric
		// product parts are read only if that string is blank.
		string? fileVersion = "", productVer = productVersion ? version : "";

		// If we have a file version, let's use that
		if (fvi.FileMajorPart != 0 || fvi.FileMinorPart != 0 || fvi.FileBuildPart != 0
			|| fvi.FilePrivatePart != 0)
				fileVersion = $"{fvi.FileMajorPart}.{fvi.FileMinorPart}.{fvi.FileBuildPart}.{fvi.FilePrivatePart}";

		// If we have a product version, let's use that
		if (string.IsNullOrWhiteSpace(productVer))
		{
			if (fvi.ProductMajorPart != 0 || fvi.ProductMinorPart != 0 || fvi.ProductBuildPart != 0
				|| fvi.ProductPrivatePart != 0)
				productVer = $"{fvi.ProductMajorPart}.{fvi.ProductMinorPart}.{fvi.ProductBuildPart}.{fvi.ProductPrivatePart}";
		}

		if (!productVersion)
		{
			if (!string.IsNullOrEmpty(fileVersion))
				version = fileVersion;
			else
				version = productVer;
		}
		else
		{
			if (!string.IsNullOrEmpty(productVer))
				version = productVer;
			else
				version = fileVersion;
		}

		var vers = version.ToVersion(getFullVersion);

		if (result == null && vers != null)
			result = vers;

		if (vers != null && result != null && vers > result)
			result = vers;

		return result;
	}
}
