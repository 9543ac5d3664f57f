namespace ZalnoRia.Core.Compression;

/// <summary>
///     Metadata for one payload archive entry.
/// </summary>
/// <param name="Index">Zero-based archive entry index.</param>
/// <param name="Path">Validated normalized relative path.</param>
/// <param name="Length">Declared unpacked size in bytes.</param>
/// <param name="PackedLength">Compressed size in bytes.</param>
/// <param name="IsDirectory">True for explicit directory entries.</param>
public sealed record InstallerArchiveEntry(
    int Index,
    string Path,
    long Length,
    long PackedLength,
    bool IsDirectory);

/// <summary>
///     Immutable resource limits for installer archive execution.
/// </summary>
public sealed record InstallerArchiveOptions
{
    /// <summary>
    ///     Gets the hostile-archive baseline.
    /// </summary>
    public static InstallerArchiveOptions Default { get; } = new();

    /// <summary>
    ///     Gets the maximum number of accepted archive entries.
    /// </summary>
    public int MaximumEntryCount { get; init; } = 10000;

    /// <summary>
    ///     Gets the maximum declared size of one entry in bytes.
    /// </summary>
    public long MaximumEntryBytes { get; init; } = 4L * 1024 * 1024 * 1024;

    /// <summary>
    ///     Gets the maximum total declared expanded size in bytes.
    /// </summary>
    public long MaximumExpandedBytes { get; init; } = 16L * 1024 * 1024 * 1024;

    /// <summary>
    ///     Gets the maximum declared compression ratio.
    /// </summary>
    public double MaximumExpansionRatio { get; init; } = 1000;

    /// <summary>
    ///     Gets the maximum normalized payload path depth.
    /// </summary>
    public int MaximumPathDepth { get; init; } = 64;

    /// <summary>
    ///     Gets the maximum absolute destination path length.
    /// </summary>
    public int MaximumPathLength { get; init; } = 1024;

    /// <summary>
    ///     Gets the maximum bytes spooled for a byte-oriented 7z source.
    /// </summary>
    public long MaximumSpoolBytes { get; init; } = 4L * 1024 * 1024 * 1024;

    /// <summary>
    ///     Gets the maximum accepted 7z active archive header allocation in bytes.
    /// </summary>
    public long MaximumArchiveHeaderBytes { get; init; } = 64L * 1024 * 1024;

    /// <summary>
    ///     Gets the maximum number of signatures built while searching for an embedded archive.
    /// </summary>
    public int MaximumSfxHeaderCandidates { get; init; } = 4096;

    /// <summary>
    ///     Gets the maximum number of existing destination directories indexed before files are replaced.
    /// </summary>
    public int MaximumMergeDestinationDirectories { get; init; } = 10000;

    /// <summary>
    ///     Gets the maximum number of filesystem metadata probes for merge-file conflicts.
    /// </summary>
    public long MaximumMergeDestinationFileProbes { get; init; } = 1000000;

    /// <summary>
    ///     Gets the maximum accepted 7z AES KDF cycle exponent.
    /// </summary>
    public int MaximumPasswordKdfCyclesPower { get; init; } = 24;

    /// <summary>
    /// This hook is internal and optional; when set, it receives a string each time a merged file
    /// is committed, so other code in this assembly can observe merge progress.
    /// </summary>
    internal Action<string>? MergeFileCommittedObserver { get; init; }

    /// <summary>
    ///     Gets the root for per-operation private spool directories.
    /// </summary>
    public string TemporaryRoot { get; init; } =
        Path.Combine(Path.GetTempPath(), "ZalnoRia.Core.Compression");
}
