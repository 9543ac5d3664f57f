/*
 * Stores partial downloads keyed by fetch identity. A caller acquires a lease or prepares a
 * candidate, then tracks its partial length and the ETag and last-modified time of each attempt.
 * Partial data can be reset or discarded, and a candidate is promoted to a final path by one of
 * four checks. Root-level calls clean up stale data, preview deletion, and delete all partials
 * under a download root.
 */
namespace FENDANIA.App.UI.Services;

public interface IResumableFetchStore
{
    event EventHandler? ActiveFetchesChanged;

    bool HasActiveFetches { get; }

    IResumableFetchLease Acquire(
        ResumableFetchIdentity identity);

    ResumableFetchCandidate PrepareCandidate(
        ResumableFetchIdentity identity);

    long GetPartialLength(ResumableFetchCandidate candidate);

    void SaveAttempt(
        ResumableFetchCandidate candidate,
        string? eTag,
        DateTimeOffset? lastModified);

    void ResetPartial(ResumableFetchCandidate candidate);

    void Discard(ResumableFetchCandidate candidate);

    /// <summary>
    /// The only async promotion; the other three return bool synchronously, and one of them takes a
    /// transport length.
    /// </summary>
    Task<bool> TryPromoteVerifiedAsync(
        ResumableFetchCandidate candidate,
        string finalPath,
        CancellationToken cancellationToken);

    bool TryPromoteLengthVerified(
        ResumableFetchCandidate candidate,
        string finalPath);

    bool TryPromoteTransportLengthVerified(
        ResumableFetchCandidate candidate,
        string finalPath,
        long transportLength);

    bool TryPromoteCompletedClean(
        ResumableFetchCandidate candidate,
        string finalPath);

    void CleanupStale(string downloadRoot);

    PartialDownloadInventory GetDeletePreview(string downloadRoot);

    PartialDeleteResult DeleteAll(string downloadRoot);
}
