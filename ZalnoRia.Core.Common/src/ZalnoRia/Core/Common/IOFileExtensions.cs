/*
 * Picks one Version for a file from its version resource. The text FileVersion or ProductVersion
 * is used, whichever is asked for, with the other as fallback. The numeric parts of the same
 * resource are also checked, and the higher of the two versions wins. The path overload hands its
 * result to the FileVersionInfo overload, so both return null when the file check fails or nothing
 * parses.
 */
using System.Diagnostics;

namespace ZalnoRia.Core.Common;

public static class IOFileExtensions
{
	public static FileVersionInfo? GetVersionInfo(this string filename)
	{
		// When the existence check fails, nothing is read and null comes back.
		if (!FileHelper.FileExists(filename, false, "File doesn't exist."))
			return null;

		return FileVersionInfo.GetVersionInfo(filename);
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

		// Commas become dots, so a resource string "1,2,3,4" parses as 1.2.3.4.
		if (version != null)
			version = version.Replace(',', '.').Trim();

		Version? result = version.ToVersion(getFullVersion);
		// In product mode productVer starts as the text version, so the numeric product parts
		// below only fill it when that text is blank.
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

		// In file mode the numeric file version is preferred, then the product version.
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
