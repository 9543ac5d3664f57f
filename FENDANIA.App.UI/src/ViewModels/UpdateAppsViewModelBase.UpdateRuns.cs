using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ZalnoRia.Core;
using ZalnoRia.Core.WPF.Helpers;
using ZalnoRia.Core.WPF.Localization;
using ZalnoRia.InstalledApps.Models;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using FENDANIA.App.Models;
using FENDANIA.App.UI.Diagnostics;
using FENDANIA.App.UI.Logging;
using FENDANIA.App.UI.Operations;
using FENDANIA.App.UI.Presentation;
using FENDANIA.App.UI.Services;
using FENDANIA.App.Web;
using FENDANIA.App.Web.Security;
using FENDANIA.Models.Shared;
using FENDANIA.PrivilegedOperations;
namespace FENDANIA.App.UI.ViewModels;

/// <summary>
/// Shared view-model used by pages where every item is an update candidate.
/// </summary>
/// <typeparam name="TItem">The current-version evidence exposed by updatable rows.</typeparam>
public abstract partial class UpdateAppsViewModelBase<TItem> :
    SWAppsViewModelBase<TItem>,
    IUpdateAppsViewModelBase<TItem>,
    IAutomaticUpdateRunTarget,
    IUpdateAppsNameOrderViewModel
    where TItem : class, IUpdateSWInstallerViewModel, IAppRowViewModel
{
    /// <summary>
    /// Updates the given applications.
    /// </summary>
    /// <param name="appsToUpdate">The applications to update.</param>
    /// <param name="silent">Whether user interface notifications should be suppressed.</param>
    /// <param name="autoApplyAllUpdates">Whether the automatic-update runner already owns the apply sweep.</param>
    /// <param name="session">The foreground operation session that defines the intent, if any.</param>
    /// <param name="ct">Cancels the work cooperatively.</param>
    /// <param name="automatic">The automatic update batch this run belongs to, if any.</param>
    /// <returns>The number of updated applications.</returns>
    public async Task<int> UpdateAppsAsync(
        List<TItem> appsToUpdate,
        bool silent = false,
        bool autoApplyAllUpdates = false,
        ForegroundOperationSession? session = null,
        CancellationToken ct = default,
        AutomaticUpdateBatch? automatic = null)
    {
        IsApplyingUpdates = true;
        // An explicit foreground session decides by its intent whether downloads are installed;
        // the InstallAfterDownload setting applies only when no session is given.
        var installAfterDownload = session is not null
            ? session.Definition.Intent == ForegroundOperationIntent.Update
            : Settings.InstallAfterDownload;
        var orgWindowsState = WindowState.Normal;
        // When the automatic-update runner owns the apply sweep, the window is never minimized
        // here, and the finally block likewise skips restoring it. The window state seen here is
        // saved so the finally block can put it back after the run.
        if (!autoApplyAllUpdates)
        {
            WpfHelper.Invoke(() => orgWindowsState = MinimizeMainWindowForInstall(), DispatcherPriority.Normal);
        }
        var processedCount = 0;
        var updatedCount = 0;

        // An update operation is begun on every target row before any work starts. Each of these
        // sessions is disposed in the finally block, whatever the outcome.
        var updateSessionsByApp = appsToUpdate.ToDictionary(
            app => app,
            app => app.SWStatus.BeginOperation(AppOperationKind.Update));
        // Rows sharing a PackageUid form one work item. For example, three rows where two share a
        // uid give two pipeline items.
        var groupedApps = appsToUpdate
            .GroupBy(x => x.SoftwareInstaller.PackageUid)
            .ToList();
        var groupedOtherMatchedApps = Apps
            .Where(x => IsOtherMatchedApp(x, appsToUpdate, groupedApps))
            .GroupBy(x => x.SoftwareInstaller.PackageUid)
            .ToList();
        var pipelineItems = groupedApps.Select(group => new UpdateBatchWorkItem(group)).ToList();
        AdministratorAccessResolution? updateAdministratorAccess = null;
        Task<AdministratorAccessResolution>? updateAdministratorAccessTask = null;
        Task<AppBatchStageResult>? restorePointTask = null;

        // Administrator access is resolved once per batch; the restore point and every group
        // share the answer.
        async Task<AdministratorAccessResolution> ResolveBatchAdministratorAccessAsync(CancellationToken token)
        {
            updateAdministratorAccessTask ??= ResolveUpdateAdministratorAccessAsync(token);
            return updateAdministratorAccess = (await updateAdministratorAccessTask) with { IsBatch = pipelineItems.Count > 1 };
        }

        // Downloads the package of a group (its first row) and prepares it when it is to be
        // installed.
        async Task<AppBatchStageResult> DownloadUpdateBatchAsync(UpdateBatchWorkItem item, CancellationToken token)
        {
            var app = item.Items[0];
            // Only an exception raised by this download is reported as its failure.
            var previousException = app.SWStatus.LastException;
            var downloaded = await FetchService.DownloadAsync(app, token);
            AppBatchPipeline.ThrowIfCancellationCausedFailure(downloaded, token);
            if (!downloaded)
            {
                return AppBatchStageResult.Failed(
                    app.SWStatus.LastException is { } exception && !ReferenceEquals(exception, previousException)
                        ? exception
                        : new InvalidOperationException($"Download did not complete for '{app.AppDisplayName}'."),
                    FailureExpectation.ExpectedExternalOutcome);
            }

            if (installAfterDownload)
            {
                item.SetPreparation(await PrepareUpdateInstallAsync(app, silent, session?.OperationId ?? Guid.Empty, token));
                app.SWStatus.SetStatus(SWPackageStatus.Queued, Loc.Get("Status.DownloadedWaitingToInstall"));
            }
            return AppBatchStageResult.Completed;
        }

        // Installs the prepared package of a group, after the batch's restore point.
        async Task<AppBatchStageResult> InstallUpdateBatchAsync(UpdateBatchWorkItem item, CancellationToken token)
        {
            var app = item.Items[0];
            // The restore point is made at most once per batch; every later group awaits the same
            // task and stops on its result.
            restorePointTask ??= StartSystemRestorePointAsync(
                ResolveBatchAdministratorAccessAsync,
                CreateUpdateSystemRestorePointAsync,
                token,
                automatic?.Options.HasRetainedHostAsync);
            var restorePoint = await restorePointTask;
            if (restorePoint != AppBatchStageResult.Completed)
                return restorePoint;

            var administratorAccess = item.PreparedPrivilegeRequirement is PrivilegeRequirement.Administrator or PrivilegeRequirement.InstallerManaged
                ? await ResolveBatchAdministratorAccessAsync(token)
                : AdministratorAccessResolution.NotRequired;
            await TryCloseAppBeforeUpdate(app, token);
            var applyResult = await ApplyPreparedUpdateInstallAsync(app, item.TakePreparation(), administratorAccess, token);
            var stageResult = AppBatchPipeline.FromApplyResult(applyResult, () => AppBatchStageResult.Failed(
                app.SWStatus.LastException ?? new InvalidOperationException($"Update did not complete for '{app.AppDisplayName}'."),
                FailureExpectation.ExpectedExternalOutcome));
            AppBatchPipeline.ThrowIfCancellationCausedFailure(stageResult == AppBatchStageResult.Completed, token);
            if (stageResult == AppBatchStageResult.Completed)
            {
                app.MarkPackageInstallSatisfied();
                if (app.AppSettings is { } appSettings)
                    appSettings.LastUpdated = DateTime.Now;
                // The installer's reboot exit code leaves the row waiting for a restart.
                if (app.SoftwareInstaller?.IsRebootRequired == true)
                    app.RestartRequired = true;
                app.RaiseAppSettingsChanged();
                LocalAppService.Save();
            }
            return stageResult;
        }

        try
        {
            // Every target shows WaitingToDownload before the pipeline starts, so rows queued
            // behind the first batch do not look idle.
            foreach (var app in appsToUpdate)
                app.SWStatus.SetStatus(SWPackageStatus.Queued, Loc.Get("Status.WaitingToDownload"));

            if (Settings.AutoSortAppsByUpdates)
            {
                OnAutomaticOperationStatusSort(DispatcherPriority.Normal);
            }

            // A null final stage means batches are only downloaded, never installed.
            var finalStages = installAfterDownload
                ? new Func<UpdateBatchWorkItem, CancellationToken, Task<AppBatchStageResult>>(InstallUpdateBatchAsync)
                : null;
            var updatePipeline = AppBatchPipeline.ExecuteAsync(
                pipelineItems,
                DownloadUpdateBatchAsync,
                finalStages,
                (processed, result) =>
                {
                    // The count is of rows, not batches. A completed batch of two rows adds 2.
                    if (result.State == AppBatchTerminalState.Completed)
                        updatedCount += processed.Items.Count;
                    RecordUpdateGroupTerminal(processed, result, automatic, session, ct);
                },
                ct,
                workItem =>
                {
                    // On cancellation, only rows still in progress are relabelled. Rows already
                    // finished keep their result text.
                    foreach (var app in workItem.Items.Where(item => item.SWStatus.IsOperationInProgress()))
                        app.SWStatus.StatusText = Loc.Get("Status.Cancelling");
                },
                kind => _ = kind == ForegroundOperationCancellationKind.User
                    ? session?.RequestUserCancellation()
                    : session?.RequestInternalCancellation());
            await updatePipeline;
            return updatedCount;
        }
        finally
        {
            if (updateAdministratorAccess?.HostLifetime == PrivilegedHostLifetime.Batch)
            {
                await ReleaseUpdateAdministratorBatchAsync();
            }

            // Work items are disposed before rows are finalised, whether the pipeline completed,
            // threw or was cancelled.
            foreach (var item in pipelineItems)
                item.Dispose();

            // Targets whose row still claims an in-progress operation here were not covered by any
            // result path; complete each one instead of leaving the row stuck.
            foreach (var (app, appSession) in updateSessionsByApp)
            {
                if (app.SWStatus.IsOperationInProgress())
                {
                    // The token decides the label. A row left in progress counts as Cancelled when
                    // cancellation was requested, and as Failed otherwise.
                    FinishRowOperation(
                        app,
                        ct.IsCancellationRequested ? AppOperationState.Cancelled : AppOperationState.Error,
                        Loc.Get(ct.IsCancellationRequested ? "Status.Cancelled" : "Status.UpdateNotCompleted"));
                    OnAppBecameIdle(app);
                }
                appSession.Dispose();
            }

            // Local state is saved only when at least one row updated; a run with no successes
            // writes nothing.
            if (updatedCount > 0)
            {
                await SaveAppsLocalAsync();
            }
            // The flag is cleared only after rows are finalised and state is saved, so observers
            // never see the run as finished while cleanup is still going on.
            IsApplyingUpdates = false;
            NotifyUpdateAvailabilityChanged();
            if (!autoApplyAllUpdates)
            {
                // The window state saved before the run is reapplied.
                WpfHelper.Invoke(() => RestoreMainWindowAfterInstall(orgWindowsState), DispatcherPriority.Normal);
                // An update that needs a restart brings up the Restart-Windows prompt.
                if (appsToUpdate.Any(app => app.RestartRequired))
                    Messenger.Send(new Messaging.MainViewMessage(this, Messaging.MainViewMessageIds.RestartIfNeeded));
            }
        }
    }

    /// <summary>
    /// Queries remote update results for applications.
    /// </summary>
    /// <param name="apps">The applications to query.</param>
    /// <param name="ct">A cancellation token.</param>
    /// <returns>The update check result, or <see langword="null"/> when there is nothing to query.</returns>
    protected async Task<SWUpdateCheckResult?> GetUpdatesResultAsync(
        List<TItem> apps,
        CancellationToken ct = default)
    {
        using var stopWatch = new StopClock("Executing GetUpdatesResultAsync", Logger, false);
        ct.ThrowIfCancellationRequested();
        // An empty list returns null before any request is mapped or sent.
        if (apps.Count == 0)
            return null;

        // The portable flag is taken from the first row only and applied to the whole request, so
        // callers pass lists whose rows agree on it.
        var portable = apps.First().IsPortable;
        return await AppUpdatesService.GetUpdatesAsync(AppSoftwareRequestMapper.MapToAppSoftwareRequests(apps), portable, ct);
    }

    /// <summary>
    /// Opens the application-submission flow for an application.
    /// </summary>
    /// <param name="appViewModel">The application to submit.</param>
    /// <returns>A task that completes after the submission flow was opened or failed.</returns>
    public async Task SubmitAppAsync(TItem? appViewModel)
    {
        if (appViewModel is null)
            return;

        try
        {
            var packageType = appViewModel.GetPackageType();
            var request = new SubmitAppRequest(
                appViewModel.AppName,
                appViewModel.AppDisplayName,
                appViewModel.DisplayVersion,
                appViewModel.Publisher,
                (InstallPlatformType)appViewModel.Platform,
                appViewModel.Language,
                (PackageType)packageType,
                appViewModel.IsCurrentUser,
                appViewModel.InstallLocation,
                appViewModel.InstallExecutable);
            // Signed in through the user context, so the title bar shows the user.
            await Ioc.Default.GetRequiredService<IUserContextService>().EnsureAuthenticatedAsync(CancellationToken.None);
            var softwareClient = Ioc.Default.GetRequiredService<ISoftwareClient>();
            var response = await softwareClient.PostSubmitAppRedirectAsync(request);
            // A null response ends the flow with no URL opened and no status shown.
            if (response is null)
                return;

            response.OpenUrl.OpenUrl();
        }
        catch (SignInNotCompletedException ex)
        {
            // The same occurrence id goes to the status bar and to the log entry, so the two can
            // be matched.
            var occurrence = FailureOccurrence.For(ex);
            PublishStatus(
                StatusFieldChange.Set(Loc.Get("Apps.SubmitSignInNotCompleted")),
                StatusFieldChange.Preserve,
                StatusPresentationTone.Warning,
                occurrenceId: occurrence.Id);
            OccurrenceLogger.TryLogOccurrence(
                Logger,
                occurrence,
                LogLevel.Warning,
                QuickInstallerEventIds.FeedbackSubmission,
                ex,
                "Sign-in was not completed, so the application was not submitted. Application={Application}.",
                appViewModel.AppDisplayName);
        }
        catch (Exception ex)
        {
            var occurrence = FailureOccurrence.For(ex);
            PublishStatus(
                StatusFieldChange.Set(Loc.Get("Common.ErrorOccured")),
                StatusFieldChange.Preserve,
                StatusPresentationTone.Error,
                occurrenceId: occurrence.Id);
            OccurrenceLogger.TryLogOccurrence(
                Logger,
                occurrence,
                LogLevel.Error,
                QuickInstallerEventIds.FeedbackSubmission,
                ex,
                "Opening the application-submission flow failed. Application={Application}.",
                appViewModel.AppDisplayName);
        }
    }

    /// <summary>
    /// Runs a targeted update check over the given applications.
    /// </summary>
    /// <param name="apps">The applications to re-check.</param>
    /// <param name="reason">The reason for the refresh.</param>
    /// <param name="cancellationToken">Cancels the work cooperatively.</param>
    /// <returns>A task that completes after the targeted check ends.</returns>
    public async Task RefreshTargetedUpdatesAsync(
        IEnumerable<TItem> apps,
        UpdateRefreshReason reason = UpdateRefreshReason.ObservedLocalVersionChange,
        CancellationToken cancellationToken = default)
    {
        // Duplicates by AppKey are dropped and the first row for each key is kept, so no app is
        // checked twice in one pass.
        var distinctApps = apps.DistinctBy(app => app.AppKey).ToList();
        var directCandidates = distinctApps.Where(IsEligibleForUpdateCheck).ToList();
        // A check is required when a row carries a forced local check, when a row has a stale
        // verdict, or when the user asked for one.
        var refreshRequired = HasForcedObservedLocalCheck(directCandidates) ||
            directCandidates.Any(app => app.SWStatus.IsUpdateVerdictStale) ||
            reason == UpdateRefreshReason.ExplicitUserCheck;
        // Before any full update check has run, and with nothing forcing one, pending silent
        // outcomes are committed without catalogue data and no targeted check is made.
        if (!HasUpdatesBeenChecked && !refreshRequired)
        {
            CommitPendingSilentOutcomesWithoutCatalog(directCandidates);
            return;
        }

        try
        {
            await TargetedUpdateChecks.RunTargetedCheckAsync(
                directCandidates,
                HasUpdatesBeenChecked || refreshRequired,
                reason,
                cancellationToken);
        }
        finally
        {
            // Forced local checks are completed even when the targeted check throws or is
            // cancelled, so the flags do not stay set for the next refresh.
            CompleteForcedObservedLocalChecks(directCandidates);
        }
    }

    /// <inheritdoc />
    public async Task RefreshUpdatablesAfterObservedVersionChangeAsync(TItem? app, UpdateRefreshReason reason)
    {
        if (app is null)
            return;

        try
        {
            // Re-enrichment is queued until idle, and it bypasses the eligibility test applied to
            // the other reasons.
            if (reason == UpdateRefreshReason.TargetedReenrichment)
            {
                await TargetedUpdateChecks.RunPendingWhenIdleAsync(
                    app,
                    HasUpdatesBeenChecked,
                    ReenrichTargetedUpdateCandidateAsync,
                    CancellationToken.None);
                return;
            }

            if (!IsEligibleForUpdateCheck(app))
                return;

            // An observed local version change may widen the set beyond the one row, because
            // marking it returns every affected row.
            var changedApps = reason != UpdateRefreshReason.ObservedLocalVersionChange
                ? new List<TItem> { app }
                : MarkObservedLocalVersionChange([app]);
            var refreshRequired = HasForcedObservedLocalCheck(changedApps) ||
                changedApps.Any(row => row.SWStatus.IsUpdateVerdictStale);

            try
            {
                await TargetedUpdateChecks.RunTargetedCheckAsync(
                    changedApps,
                    HasUpdatesBeenChecked || refreshRequired,
                    reason,
                    CancellationToken.None);
            }
            finally
            {
                CompleteForcedObservedLocalChecks(changedApps);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            OccurrenceLogger.TryLogOccurrence(
                Logger,
                FailureOccurrence.For(ex),
                LogLevel.Error,
                QuickInstallerEventIds.BackgroundReconciliation,
                ex,
                "Targeted application update reconciliation failed. Application={Application}; Reason={Reason}.",
                app.AppDisplayName,
                reason);
        }
    }
}
