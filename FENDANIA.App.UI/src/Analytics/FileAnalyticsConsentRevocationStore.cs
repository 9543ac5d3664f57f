using System;
using System.IO;

namespace FENDANIA.App.UI.Analytics;

/// <summary>
/// The pending revocation is an empty marker file. IO and access failures reach the consent
/// coordinator, which handles them.
/// </summary>
public sealed class FileAnalyticsConsentRevocationStore : IAnalyticsConsentRevocationStore
{
    private readonly string _filePath;

    public FileAnalyticsConsentRevocationStore(string path)
    {
        _filePath = !string.IsNullOrWhiteSpace(path)
            ? Path.GetFullPath(path)
            : throw new ArgumentException("A revocation-marker path is required.", nameof(path));
    }

    public bool IsRevocationPending => File.Exists(_filePath);

    public void MarkRevoked()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        // Flushed to disk, since the settings save that follows relies on the marker surviving a crash.
        using var stream = new FileStream(
            _filePath, FileMode.Create, FileAccess.Write, FileShare.None,
            bufferSize: 1, FileOptions.WriteThrough);
        stream.Flush(flushToDisk: true);
    }

    public void Clear() => File.Delete(_filePath);
}
