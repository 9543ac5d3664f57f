namespace ZalnoRia.Core.Compression;

/// <summary>
///     Provides small file-name helpers for supported installer archive formats.
/// </summary>
public static class InstallerArchiveExtensions
{
    /// <summary>
    ///     Determines whether the supplied file name has a supported installer archive extension.
    /// </summary>
    /// <param name="fileName">The file name to inspect.</param>
    /// <returns>True when the file name ends with <c>.zip</c> or <c>.7z</c>; otherwise false.</returns>
    public static bool IsExtractable(this string fileName)
    {
        // A null or empty name is reported as not extractable rather than throwing, so callers can
        // pass unchecked names.
        if (string.IsNullOrEmpty(fileName))
        {
            return false;
        }

        // The match is on the suffix only and ignores case, so "SETUP.ZIP" qualifies while
        // "a.zip.part" does not.
        return fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".7z", StringComparison.OrdinalIgnoreCase);
    }
}
