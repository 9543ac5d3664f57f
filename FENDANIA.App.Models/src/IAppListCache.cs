namespace FENDANIA.App.Models;

/// <summary>
/// TSnapshot is opaque to the cache; it only stores and restores it.
/// </summary>
public interface IAppListCache<TSnapshot>
{
	///<summary>Restores one serialized committed seed from the managed cache file.
	/// Missing, damaged or at least one invalid row means the cache starts empty
	/// until the live reconciliation replaces it. The seed keeps every readable
	/// snapshot even when the enclosing file is damaged (ADR-1).</summary>
	Task<CacheSeed<TSnapshot>> LoadAsync(CancellationToken cancellationToken);

	///<summary>Queues the immutable committed state for the debounced atomic write.
	/// Out-of-order revisions are ignored.</summary>
	void Commit(long revision, IReadOnlyList<TSnapshot> rows);

	///<summary>Waits until every commit queued before the current write cycle has
	/// been processed.</summary>
	Task FlushAsync(CancellationToken cancellationToken);

	///<summary>Disables future persistence within the process and removes the
	/// managed cache file. This ADR-20 "disabled" record makes an old cache from
	/// an earlier start invalid and prevents later commits from resurrecting it.</summary>
	Task DisableAsync(CancellationToken cancellationToken);
}
