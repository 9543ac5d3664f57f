/*
 * Declares the contract for opening an installer archive from a stream, with an optional password,
 * into an asynchronously disposed session. The session lists its entries and extracts either one
 * entry into a stream or an optional selection into a directory tree.
 */
namespace ZalnoRia.Core.Compression;

public interface IInstallerArchive
{
    Task<IInstallerArchiveSession> OpenAsync(
        Stream source,
        string fileNameHint,
        string? password = null,
        CancellationToken cancellationToken = default);
}

public interface IInstallerArchiveSession : IAsyncDisposable
{
    IReadOnlyList<InstallerArchiveEntry> Entries { get; }

    Task ExtractEntryAsync(
        InstallerArchiveEntry entry,
        Stream destination,
        CancellationToken cancellationToken = default);

    Task ExtractToDirectoryAsync(
        string destinationRoot,
        string? selectionPath = null,
        CancellationToken cancellationToken = default);
}

public enum InstallerArchiveFailureKind
{
    UnsupportedFormat,
    InvalidArchive,
    InvalidPassword,
    UnsafeEntry,
    ResourceLimit,
    SelectionNotFound,
    AmbiguousSelection,
    InputOutput,
    NativeUnavailable,
}
