/*
 * Selects rows to update, runs automatic updates as a foreground operation, writes staged update
 * outcomes back onto rows, and records how each batch group ended. Rows live in the shared Apps
 * collection, and staged results are looked up by each row's AppKey. After visible commits, the
 * rows of apps related to the committed installers are disabled and then removed or marked up to
 * date. The window helpers form a pair: the state returned by the minimize call must be passed
 * back to the restore call.
 */
using ZalnoRia.Core.WPF.Helpers;
using FENDANIA.App.Models;
using FENDANIA.App.UI.Operations;
using FENDANIA.App.UI.Services;
using FENDANIA.Models.Shared.V1;
using System.Windows;
using System.Windows.Threading;

namespace FENDANIA.App.UI.ViewModels;

public abstract partial class UpdateAppsViewModelBase<TItem> : SWAppsViewModelBase<TItem>, IUpdateAppsViewModelBase<TItem>, IAutomaticUpdateRunTarget, IUpdateAppsNameOrderViewModel
    where TItem : class, IUpdateSWInstallerViewModel, IAppRowViewModel
{
    /// <summary>
    /// In checkbox mode checked rows are taken; otherwise rows that report CanUpdate are taken.
    /// excludedApp is dropped in both cases.
    /// </summary>
    private List<TItem> GetAppsToUpdate(bool fromCheckbox, TItem? excludedApp)
    {
        if (fromCheckbox)
            return Apps.Where(x => x.IsChecked && x != excludedApp).ToList();

        //Exclude excluededApp from the list of apps to update
        return Apps.Where(x => x.CanUpdate && x != excludedApp).ToList();
    }

    /// <summary>
    /// The session argument is ignored, and the optional batch is passed through unchanged.
    /// </summary>
    public Task RunAutomaticUpdateAsync(AutomaticUpdateBatch? batch = null)
    {
        return RunForegroundOperationAsync(
            CreateAutomaticUpdateOperationDefinition(),
            async (ForegroundOperationSession _, CancellationToken ct) => await ApplyUpdatesWithCountAsync(true, ct, true, batch));
    }

    private Task CommitSilentUpdates(
        IReadOnlyCollection<TItem> rows,
        Dictionary<Guid, TItem> stagesByAppKey,
        CancellationToken commitToken)
    {
        // Cancellation is checked once, before any row changes, so a cancelled commit leaves every
        // row untouched.
        commitToken.ThrowIfCancellationRequested();

        foreach (var row in rows)
        {
            // The dictionary indexer throws KeyNotFoundException if a row's AppKey has no staged
            // entry.
            ApplySilentStagingOutcome(row, stagesByAppKey[row.AppKey]);
        }

        return Task.CompletedTask;
    }

    private Task CommitVisibleUpdates(
        IReadOnlyCollection<TItem> rows,
        Dictionary<Guid, TItem> stagesByAppKey,
        SWUpdateCheckResult result,
        CancellationToken commitToken)
    {
        commitToken.ThrowIfCancellationRequested();

        foreach (var row in rows)
        {
            ApplyVisibleStagingOutcome(row, stagesByAppKey[row.AppKey]);
        }

        // Only installers matched under committed keys touch related rows.
        UpdateRelatedAppRows(result, rows.Select(row => row.AppKey).ToHashSet());
        ApplyVisibleStagingPresentation(stagesByAppKey.Values);
        return Task.CompletedTask;
    }

    private static AppSoftwareRequest CreateStagedRequest(Dictionary<Guid, TItem> stagesByAppKey, TItem row)
        => AppSoftwareRequestMapper.MapToAppSoftwareRequest(stagesByAppKey[row.AppKey], row.AppKey);

    /// <summary>
    /// A null committedParentKeys processes every match. For example, with matches keyed A and B
    /// and committed keys {A}, only installer A's related apps are handled.
    /// </summary>
    private void UpdateRelatedAppRows(SWUpdateCheckResult result, IReadOnlySet<Guid>? committedParentKeys)
    {
        var installers = result.Matches
            .Where(match => committedParentKeys == null || committedParentKeys.Contains(match.Key))
            .Select(match => match.Value)
            .Where(installer => installer.RelatedInstalledApps is not null);

        foreach (var installer in installers)
        {
            foreach (var swRelatedApp in installer.RelatedInstalledApps)
            {
                // The list is a copy, so Apps.Remove below does not change the collection being
                // enumerated.
                var relatedRows = Apps.Where(x => x.IsRelatedApp(swRelatedApp)).ToList();
                foreach (var row in relatedRows)
                {
                    row.CanSubmitApp = false;
                    if (HideRelatedApps)
                        Apps.Remove(row);
                    else
                        row.SWStatus?.SetStatus(SWPackageStatus.UpToDate, installer.AppDisplayName);
                }
            }
        }
    }

    private void RecordUpdateGroupTerminal(
        UpdateBatchWorkItem workItem,
        AppBatchTerminalResult terminal,
        AutomaticUpdateBatch? automatic,
        ForegroundOperationSession? session,
        CancellationToken ct)
    {
        if (automatic is not null)
        {
            automatic.RecordTerminal(workItem.Items, terminal.State, workItem.Operation, ct.IsCancellationRequested);
            // In an automatic run, a cancellation that did not come from the token, with the first
            // item marked AdministratorAccessUnavailable, is recorded as skipped instead of
            // cancelled. Items[0] is read, so the group must have at least one item.
            if (terminal.State == AppBatchTerminalState.Cancelled
                && !ct.IsCancellationRequested
                && automatic.IsMarked(workItem.Items[0], AutomaticUpdateRunItemReason.AdministratorAccessUnavailable))
            {
                RecordUpdateGroupSkipped(session, workItem.Items);
                return;
            }
        }

        switch (terminal.State)
        {
            case AppBatchTerminalState.Completed:
                RecordUpdateGroupCompleted(session, workItem.Items);
                break;
            case AppBatchTerminalState.Failed:
                RecordUpdateGroupFailure(session, workItem.Items, workItem.PreviousExceptions, terminal.Failure, workItem.Operation, terminal.FailureExpectation);
                break;
            case AppBatchTerminalState.Cancelled:
                RecordUpdateGroupCancelled(session, workItem.Items);
                break;
            default:
                // Any terminal state other than these three throws.
                throw new ArgumentOutOfRangeException(nameof(terminal));
        }
    }

    private static void RequestBatchCancellation(ForegroundOperationSession? session, ForegroundOperationCancellationKind cancellationKind)
    {
        // A null session throws before anything is dispatched.
        var owningSession = session ?? throw new InvalidOperationException("Batch cancellation requires an owning foreground operation session.");
        // The cancellation request runs through WpfHelper.Invoke at Normal dispatcher priority.
        WpfHelper.Invoke(new Action(() =>
        {
            switch (cancellationKind)
            {
                case ForegroundOperationCancellationKind.User:
                    owningSession.RequestUserCancellation();
                    break;
                case ForegroundOperationCancellationKind.Internal:
                    owningSession.RequestInternalCancellation();
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(cancellationKind));
            }
        }), DispatcherPriority.Normal);
    }

    /// <summary>
    /// Returns the window state from before any change, or Normal when there is no main window. The
    /// window is minimized only when MinimizeOnInstall is set and it is not already minimized.
    /// </summary>
    private WindowState MinimizeMainWindowForInstall()
    {
        var orgWindowsState = WindowState.Normal;

        if (Application.Current?.MainWindow is not null)
        {
            orgWindowsState = Application.Current.MainWindow.WindowState;
            if (Settings.MinimizeOnInstall && orgWindowsState != WindowState.Minimized)
                Application.Current.MainWindow.WindowState = WindowState.Minimized;
        }

        return orgWindowsState;
    }

    private void RestoreMainWindowAfterInstall(WindowState orgWindowsState)
    {
        // The window is restored only in the case where the minimize call could have changed it:
        // the setting is on and the saved state was not Minimized.
        if (Settings.MinimizeOnInstall
            && orgWindowsState != WindowState.Minimized)
        {
            if (Application.Current?.MainWindow is not null)
                Application.Current.MainWindow.WindowState = orgWindowsState;
        }
    }

    /// <summary>
    /// A row counts when it is not already in appsToUpdate and its installer's PackageUid equals a
    /// group key. For example, with appsToUpdate {R1} and groups keyed {P}, a row R2 with
    /// PackageUid P returns true, R1 returns false, and a row with no installer returns false.
    /// </summary>
    private static bool IsOtherMatchedApp(TItem x, List<TItem> appsToUpdate, List<IGrouping<Guid, TItem>> groupedApps)
    {
        if (appsToUpdate.Contains(x)) return false;
        var packageUid = x.SoftwareInstaller?.PackageUid;
        return packageUid != null && groupedApps.Select(group => group.Key).Contains(packageUid.Value);
    }
}
