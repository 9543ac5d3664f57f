namespace FENDANIA.App.Models;

/// <summary>
/// File I/O behind the app list cache, kept separate so it can be replaced.
/// </summary>
public interface IAppListCacheFileStore
{
	///<summary>Reads the whole cache file, or returns null if it does not exist.</summary>
	Task<string?> ReadAsync(string path, CancellationToken cancellationToken);

	///<summary>Replaces the cache file atomically.
	/// A failed write must not leave a partially written cache behind.</summary>
	Task WriteAtomicallyAsync(string path, string content, CancellationToken cancellationToken);

	/// <summary>Deletes the cache so the next start cannot produce false negatives
	/// from an invalid or outdated file (ADR-20 disabled record). A missing file
	/// is not an error.</summary>
	Task DeleteAsync(string path, CancellationToken cancellationToken);
}
