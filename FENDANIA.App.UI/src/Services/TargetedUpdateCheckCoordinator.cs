using FENDANIA.App.Models;

namespace FENDANIA.App.UI.Services;

/// <summary>
/// Runs the update checks of a list one at a time; a queued re-enrichment waits until no check
/// runs. The check itself is the list's: it asks the catalogue about the rows and applies the answer.
/// </summary>
public sealed class TargetedUpdateCheckCoordinator<TItem> : ITargetedUpdateCheckCoordinator<TItem>
    where TItem : class
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Func<IReadOnlyList<TItem>, CancellationToken, Task> _checkAsync;

    public TargetedUpdateCheckCoordinator(Func<IReadOnlyList<TItem>, CancellationToken, Task> checkAsync)
    {
        _checkAsync = checkAsync;
    }

    /// <summary>
    /// Without a completed (or forced) check there is no verdict to refresh, so nothing runs.
    /// </summary>
    public async Task RunTargetedCheckAsync(
        IEnumerable<TItem> candidates,
        bool hasCompletedUpdateCheck,
        UpdateRefreshReason reason,
        CancellationToken ct)
    {
        var rows = candidates.Distinct().ToList();
        if (!hasCompletedUpdateCheck || rows.Count == 0)
            return;

        await RunGatedAsync(() => _checkAsync(rows, ct), ct);
    }

    public async Task<bool> RunFullCheckAsync(IReadOnlyCollection<TItem> rows, CancellationToken ct)
    {
        if (rows.Count == 0)
            return false;

        await RunGatedAsync(() => _checkAsync(rows.ToList(), ct), ct);
        return true;
    }

    /// <summary>
    /// The row is checked again only when its re-enrichment succeeded and a check has completed.
    /// </summary>
    public Task RunPendingWhenIdleAsync(
        TItem row,
        bool hasCompletedUpdateCheck,
        Func<TItem, CancellationToken, Task<bool>> reenrichAsync,
        CancellationToken ct)
        => RunGatedAsync(async () =>
        {
            if (await reenrichAsync(row, ct) && hasCompletedUpdateCheck)
                await _checkAsync([row], ct);
        }, ct);

    public void Dispose() => _gate.Dispose();

    private async Task RunGatedAsync(Func<Task> work, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            await work();
        }
        finally
        {
            _gate.Release();
        }
    }
}
