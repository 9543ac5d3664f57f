/*
 * Runs update checks over rows of type TItem. A targeted check runs over candidates with a refresh
 * reason, and a full check returns a bool. A pending check for one row takes a caller-supplied
 * re-enrichment callback that returns a bool. The coordinator is disposable.
 */
using FENDANIA.App.Models;

namespace FENDANIA.App.UI.Services;

public interface ITargetedUpdateCheckCoordinator<TItem> : IDisposable
    where TItem : class
{
    Task RunTargetedCheckAsync(
        IEnumerable<TItem> candidates,
        bool hasCompletedUpdateCheck,
        UpdateRefreshReason reason,
        CancellationToken ct);

    Task<bool> RunFullCheckAsync(
        IReadOnlyCollection<TItem> rows,
        CancellationToken ct);

    Task RunPendingWhenIdleAsync(
        TItem row,
        bool hasCompletedUpdateCheck,
        Func<TItem, CancellationToken, Task<bool>> reenrichAsync,
        CancellationToken ct);
}
