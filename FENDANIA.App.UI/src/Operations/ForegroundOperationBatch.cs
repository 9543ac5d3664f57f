/*
 * Tracks terminal outcomes for a fixed, ordered set of item ids and folds them into one batch
 * result. The constructor validates and fixes the ids. Each Record method builds an item result
 * and passes it to RecordItemResult, which accepts at most one result per known id. BuildResult
 * snapshots the results in constructor order, reports unrecorded ids as NotCompleted, then counts
 * the outcomes and picks an overall one. Recording and building may run on different threads,
 * because both touch the results dictionary only inside the shared lock.
 */
using FENDANIA.App.UI.Diagnostics;

namespace FENDANIA.App.UI.Operations;

/// <summary>
/// Records stable, ordinal item identities and finalizes a bounded batch result.
/// This is local presentation state: it performs no filesystem, database,
/// registry, migration, native-export, or release action.
/// </summary>
public sealed class ForegroundOperationBatch
{
    /// <summary>
    /// Ids in the order supplied; this order fixes the order of items in every BuildResult.
    /// </summary>
    private readonly IReadOnlyList<string> _itemIds;
    private readonly HashSet<string> _knownItemIds;
    private readonly Dictionary<string, ForegroundOperationItemResult> _results;
    private readonly object _sync = new();

    /// <param name="stableItemIds">Stable ordinal item keys preserved in the terminal result.</param>
    public ForegroundOperationBatch(IEnumerable<string> stableItemIds)
    {
        ArgumentNullException.ThrowIfNull(stableItemIds);
        var ids = new List<string>();
        // Ordinal comparison, so ids that differ only in case are separate items.
        _knownItemIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var itemId in stableItemIds) {
            // Null, empty or whitespace-only ids throw, and the error names the sequence rather
            // than the element.
            ArgumentException.ThrowIfNullOrWhiteSpace(itemId, nameof(stableItemIds));
            // A duplicate id makes the constructor throw, so no batch is created.
            if (!_knownItemIds.Add(itemId)) {
                throw new ArgumentException($"Stable item id '{itemId}' appears more than once.", nameof(stableItemIds));
            }
            ids.Add(itemId);
        }
        _itemIds = ids;
        _results = new Dictionary<string, ForegroundOperationItemResult>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Fixed at construction; recording results never changes it.
    /// </summary>
    public int TotalCount => _itemIds.Count;

    public void RecordCompleted(string itemId)
        => RecordItemResult(new ForegroundOperationItemResult(itemId, ForegroundOperationItemOutcome.Completed));

    public void RecordFailed(
        string itemId,
        Exception exception,
        FailureExpectation failureExpectation = FailureExpectation.Infer,
        FailureOccurrence? failureOccurrence = null,
        FailurePackageContext? package = null)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // With no occurrence given, one is derived from the exception here, so the stored Failed
        // result carries an occurrence.
        RecordItemResult(new ForegroundOperationItemResult(
            itemId,
            ForegroundOperationItemOutcome.Failed,
            failureOccurrence ?? FailureOccurrence.For(exception),
            exception,
            failureExpectation,
            package));
    }

    public void RecordCancelled(string itemId)
        => RecordItemResult(new ForegroundOperationItemResult(
            itemId, ForegroundOperationItemOutcome.Cancelled));

    /// <summary>
    /// Stores an explicit NotCompleted, which blocks any later record for that id, unlike the
    /// placeholder BuildResult substitutes.
    /// </summary>
    public void RecordNotCompleted(string itemId)
        => RecordItemResult(new ForegroundOperationItemResult(
            itemId, ForegroundOperationItemOutcome.NotCompleted));

    public void RecordItemResult(ForegroundOperationItemResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        lock (_sync) {
            // Ids outside the constructor's set are rejected, so the results never hold more
            // entries than TotalCount.
            if (!_knownItemIds.Contains(result.ItemId)) {
                throw new ArgumentException(
                    $"Item '{result.ItemId}' does not belong to this batch.",
                    nameof(result));
            }
            // TryAdd makes the first recorded outcome final; a second record for the same id
            // throws and leaves the first in place.
            if (!_results.TryAdd(result.ItemId, result)) {
                throw new InvalidOperationException(
                    $"A terminal result has already been recorded for item '{result.ItemId}'.");
            }
        }
    }

    public ForegroundOperationBatchResult BuildResult(bool cancellationRequested = false)
    {
        ForegroundOperationItemResult[] items;
        lock (_sync) {
            // Built inside the lock, so a concurrent record cannot change this snapshot. For
            // example, 4 ids with 2 recorded gives 2 placeholder NotCompleted items. The
            // placeholders are not stored, so those ids can still be recorded and seen by a later
            // call.
            items = _itemIds
                .Select(itemId => _results.TryGetValue(itemId, out var result)
                    ? result
                    : new ForegroundOperationItemResult(
                        itemId, ForegroundOperationItemOutcome.NotCompleted))
                .ToArray();
        }

        // Counting runs outside the lock on the local snapshot.
        var completed = items.Count(item => item.Outcome == ForegroundOperationItemOutcome.Completed);
        var failed = items.Count(item => item.Outcome == ForegroundOperationItemOutcome.Failed);
        var cancelled = items.Count(item => item.Outcome == ForegroundOperationItemOutcome.Cancelled);
        var notCompleted = items.Count(item => item.Outcome == ForegroundOperationItemOutcome.NotCompleted);

        // An empty batch is Completed unless cancellation was requested. Any failure wins over
        // cancellation: e.g. 3 items with 1 failed, 1 cancelled, 1 completed gives Mixed, and
        // all 3 failed gives Failed.
        var outcome = TotalCount == 0
            ? cancellationRequested
                ? ForegroundOperationOutcome.Cancelled
                : ForegroundOperationOutcome.Completed
            : completed == TotalCount
                ? ForegroundOperationOutcome.Completed
                : failed > 0
                    ? failed == TotalCount
                        ? ForegroundOperationOutcome.Failed
                        : ForegroundOperationOutcome.Mixed
                    : cancellationRequested || cancelled > 0
                        ? ForegroundOperationOutcome.Cancelled
                        : completed > 0 && notCompleted > 0
                            ? ForegroundOperationOutcome.Mixed
                            : ForegroundOperationOutcome.Failed;

        // The items are wrapped read-only, so holders of the result cannot replace entries.
        return new ForegroundOperationBatchResult(
            outcome,
            new ForegroundOperationCounts(
                TotalCount, completed, failed, cancelled, notCompleted),
            Array.AsReadOnly(items));
    }
}
