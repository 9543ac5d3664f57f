namespace ZalnoRia.Core.Windows.IO.LongPath;

/// <summary>
/// Folder walks that tolerate long paths and unreadable entries (.NET handles the long paths
/// itself; inaccessible folders are skipped rather than failing the walk).
/// </summary>
public static class LongPathDirectory
{
    private static EnumerationOptions Options(bool recursive) => new()
    {
        RecurseSubdirectories = recursive,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    public static bool Exists(string path) => Directory.Exists(path);

    /// <summary>Total bytes of the folder's files, and its subfolders' when recursive.</summary>
    public static ulong GetDirectorySize(string path, bool recursive, CancellationToken ct = default)
    {
        ulong size = 0;
        foreach (var file in new DirectoryInfo(path).EnumerateFiles("*", Options(recursive)))
        {
            ct.ThrowIfCancellationRequested();
            size += (ulong)file.Length;
        }

        return size;
    }

    public static IEnumerable<string> EnumerateFileSystemEntries(string path, bool recursive)
        => Directory.EnumerateFileSystemEntries(path, "*", Options(recursive));

    public static IEnumerable<string> GetFolders(string path, bool recursive)
        => Directory.EnumerateDirectories(path, "*", Options(recursive));

    /// <summary>Files matching any of the ';'-separated patterns ("*.exe;*.dll").</summary>
    public static IEnumerable<string> EnumerateFiles(string path, string pattern, bool recursive = false)
        => pattern.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .SelectMany(part => Directory.EnumerateFiles(path, part, Options(recursive)));
}
