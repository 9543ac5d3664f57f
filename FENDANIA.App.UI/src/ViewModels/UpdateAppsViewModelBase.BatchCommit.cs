using System.Threading;
using FENDANIA.App.Models;
using FENDANIA.App.UI.Operations;
using FENDANIA.App.UI.Services;
using static ZalnoRia.Core.CoreObservable;

namespace FENDANIA.App.UI.ViewModels;


/// <summary>
/// Represents the base functionality for the application in  "Update management view" .
/// </summary>
public abstract partial class UpdateAppsViewModelBase<TItem> : SWAppsViewModelBase<TItem>,
    IUpdateAppsViewModelBase<TItem>
    where TItem : class, IUpdateSWInstallerViewModel, IAppRowViewModel
{
    // ── Helpers ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Sends the asynchronous update orchestration off the WPF dispatcher while preserving the
    /// context captured when the operation began.
    /// </summary>
    protected ValueTask StartUpdateOperationOffDispatcherAsync(Func<CancellationToken, Task> action, CancellationToken ct)
        => ForegroundOperationWorker.RunOffDispatcherAsync(action, ct);

    /// <summary>
    /// Applies a completed update batch as one deferred, lock-guarded visible-state snapshot.
    /// </summary>
    private void CommitUpdateBatch(IReadOnlyCollection<TItem> rows, UpdateRefreshReason reason, bool lowPriority, Action? commit)
    {
        ForegroundOperationWorker.InvokeLowPriorityOnDispatcher(() =>
        {
            lock (_appsSyncObject)
            {
                // Capture every visible invariant before the batch mutates anything. The commit must
                // be all-or-nothing because background completion can be interleaved with unrelated
                // foreground edits under the same apps lock.
                var hadApps = Apps.ToList();
                // AppKey must be unique among the visible rows, because ToDictionary throws on a
                // duplicate key. That throw happens before the try, when nothing has been written
                // yet.
                var rollbacks = hadApps.ToDictionary(row => row.AppKey, CreateVisibleUpdateRollback);
                var hadCheck = HasUpdatesBeenChecked;
                var before = lowPriority ? rows.ToDictionary(row => row.AppKey, row => row.SWStatus.PresentedStatus) : null;
                // This is decided before the commit runs so that the batch's own status writes
                // cannot change whether automatic selection may be regenerated.
                var allowRegeneration = IsAutomaticSelectionRegenerable(lowPriority);

                try
                {
                    // A null commit still refreshes selection, command states and counts.
                    commit?.Invoke();
                    // Only foreground batches mark the list as checked. Low-priority completions
                    // leave the flag as it was.
                    if (!lowPriority)
                        HasUpdatesBeenChecked = true;

                    ApplyTargetedAutomaticSelection(rows, allowRegeneration);
                    foreach (var row in rows)
                        row.RaiseCanExecuteCommands();

                    RefreshUpdatesCount();

                    // before is only filled for low-priority batches, so changed is always false
                    // for foreground batches. Every row in the batch must have had its key
                    // captured in before.
                    var changed = before != null && rows.Any(row => before[row.AppKey] != row.SWStatus.PresentedStatus);
                    OnUpdateBatchCommitted(rows, reason, lowPriority, changed);
                }
                catch
                {
                    // None of these writes throws intentionally. If that invariant is broken, restore
                    // the pre-commit visible state so background completion cannot leave rows between
                    // old and new versions.
                    foreach (var rollback in rollbacks.Values)
                        rollback();
                    RestoreAppsOrder(hadApps);
                    HasUpdatesBeenChecked = hadCheck;
                    RefreshUpdatesCount();
                    // The visible state is restored first, and then the original exception is
                    // rethrown so the failure still reaches the dispatcher callback.
                    throw;
                }
            }
        });
    }

    /// <summary>
    /// Snapshots user-owned apps before a row-by-row automatic-update commit begins.
    /// If background startup replaces <see cref="Apps"/> in the middle of that
    /// interleaved commit, it restores this exact collection instance and membership.
    /// </summary>
    private List<TItem> TakeAppsSnapshotForOutcomeCompletion()
    {
        lock (_appsSyncObject)
        {
            return Apps.ToList();
        }
    }

    /// <summary>
    /// Restores the visible membership and order captured before a batch commit.
    /// </summary>
    private void RestoreAppsOrder(List<TItem> originalApps)
    {
        // The lock is re-entrant on the same thread, so taking it again is harmless when this runs
        // from the rollback path inside CommitUpdateBatch's lock.
        lock (_appsSyncObject)
        {
            Apps.ReplaceAllAndNotify(originalApps);
        }
    }

    /// <summary>
    /// Public overload kept for derived ViewModels and XAML-stable APIs. It intentionally snapshots
    /// the current identity so source-only updates never reorder the list implicitly.
    /// </summary>
    public override void Post_UpdateInstallStatus(TItem app, UpdateRefreshReason? reason = null)
    {
        IReadOnlyCollection<TItem> identity;
        lock (_appsSyncObject)
        {
            // The copy is taken under the lock, so later edits to Apps do not change the identity
            // handed to the update.
            identity = [.. Apps];
        }
        // The identity function passes the status source through unchanged.
        Post_UpdateInstallStatus(app, source => source, identity, reason);
    }

    /// <summary>
    /// Records the visible status required by a terminal update verdict as one committed batch.
    /// </summary>
    private void ApplySourceStatus(
        TItem app,
        Func<IStatusSource, IStatusSource> configureSource,
        IReadOnlyCollection<TItem> identity,
        UpdateRefreshReason? reason,
        bool lowPriority)
    {
        // A single row forms its own batch. Without an explicit reason, the row's own refresh
        // reason is used.
        CommitUpdateBatch([app], reason ?? UpdateRefreshReason.ExplicitUserCheck, lowPriority, commit: () =>
        {
            BatchUpdate_InstallStatus(app, configureSource, identity, reason, lowPriority);
        });
    }

    /// <summary>
    /// Commits the status of several rows as one batch.
    /// </summary>
    private void ApplySourceStatuses(
        IReadOnlyCollection<TItem> apps,
        Func<IStatusSource, IStatusSource> configureSource,
        IReadOnlyCollection<TItem> identity,
        UpdateRefreshReason reason,
        bool lowPriority)
    {
        var rowsToProcess = apps is IReadOnlyList<TItem> list ? list : apps.ToList();
        // An empty input returns without dispatching, so counts and the checked flag stay
        // untouched.
        if (rowsToProcess.Count == 0)
            return;

        CommitUpdateBatch(rowsToProcess, reason, lowPriority, commit: () =>
        {
            foreach (var app in rowsToProcess)
                BatchUpdate_InstallStatus(app, configureSource, identity, reason, lowPriority);
        });
    }

    // "can save" button in context menu
    protected override bool CanExportCurrentAppList() => CanExportCurrentAppList(onlySelected: false);

    /// <summary>
    /// Gets the statuses that count as a failed removal.
    /// </summary>
    public List<SWPackageStatus> GetFailedUninstalls()
    {
        var list = new List<SWPackageStatus> { SWPackageStatus.Error };

        if (FailedShouldRecheck is not null)
            list.Add(FailedShouldRecheck.SWStatus.GetPreviousStatus());

        return [.. list];
    }

    /// <summary>
    /// Starts an explicit removal from a selected row's context menu. The method freezes the
    /// requested rows before the foreground session starts so selection changes made while the
    /// confirmation dialog is open cannot change which applications enter the lifecycle.
    /// </summary>
    public async Task UninstallSelectedApps(IEnumerable<TItem> appsToUninstall)
        => await UninstallAppsListAsync([.. appsToUninstall]);

    /// <summary>
    /// Uninstalls the application from the computer using the operating system's lifecycle authority.
    /// </summary>
    public async Task UninstallAppAsync()
        => await UninstallAppsListAsync(SelectedApp is null ? [] : [SelectedApp]);
}
