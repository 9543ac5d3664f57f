/*
 * Sends the selected installer-backed (non-portable) apps through a winget batch pipeline, one
 * work item per package group. Candidates are first sorted into work items, and automatic runs
 * that last until the quick installer closes also need a host that supports batch winget installs.
 * Each item then passes through a fetch stage and an apply stage. The fetch stage closes the app
 * and prepares the install. The apply stage creates the restore point once, resolves administrator
 * access, applies the install, checks that the version changed and settles related rows. The
 * closures share the cached restore-point and access tasks and the updated-row counter. The method
 * returns true only when every group completes, and false when no pipeline runs at all.
 */
using System.Collections.Concurrent;
using System.Threading;
using ZalnoRia.Core.Compression;
using ZalnoRia.Core.Windows;
using ZalnoRia.Core.WPF.Localization;
using ZalnoRia.Excel;
using ZalnoRia.InstalledApps;
using CommunityToolkit.Mvvm.ComponentModel;
using FENDANIA.App.Models;
using FENDANIA.App.UI.Operations;
using FENDANIA.App.UI.Presentation;
using FENDANIA.App.UI.Diagnostics;
using FENDANIA.App.UI.Services;
using FENDANIA.Models.Shared;
using FENDANIA.PrivilegedOperations;
using Serilog;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Threading;

namespace FENDANIA.App.UI.ViewModels;

/// <summary>
/// Base view model for update applications, extending <see cref="SWAppsViewModelBase{TItem}"/> with update-specific functionality.
/// </summary>
/// <typeparam name="TItem">The type of internet app items.</typeparam>
public abstract partial class UpdateAppsViewModelBase<TItem> :
    SWAppsViewModelBase<TItem>,
    IUpdateAppsViewModelBase<TItem>,
    IAutomaticUpdateRunTarget,
    IUpdateAppsNameOrderViewModel
    where TItem : class, IUpdateSWInstallerViewModel, IAppRowViewModel
{
    /// <summary>
    /// Returns false without touching any row when winget is not ready or no candidate can be
    /// batched; that path is traced as "sequential".
    /// </summary>
    private async Task<bool> TryUpdateSelectedInstallerBackedAppsAsync(
        List<TItem> updateCandidates,
        bool isAutomaticUntilQuickInstallerCloses,
        CancellationToken cancellationToken)
    {
        // The flag is cleared at the end of every pipeline run, so a second call returns false
        // until it is set again.
        if (!wingetReady)
        {
            return false;
        }

        // A null snapshot means a manual run; the closures use this local, not the field, for the
        // whole call.
        var automatic = automaticUpdateBatch;
        IEnumerable<IGrouping<Guid, TItem>> groupedOtherMatchedApps = GroupedOtherMatchedApps;
        // These locals are captured by the pipeline closures so that the restore point and the
        // manual access resolution each start at most once per call, however many groups run.
        Task<AppBatchStageResult>? restorePointTask = null;
        Task<AdministratorAccessResolution>? updateAdministratorAccessTask = null;
        AdministratorAccessResolution? updateAdministratorAccess = null;
        int updatedCount = 0;

        // Automatic runs cache access on the batch object with KeepUntilQuickInstallerCloses off
        // and IsBatch on; manual runs cache the resolving task itself.
        async Task<AdministratorAccessResolution?> RequestAutomaticPackageAdministratorAccessAsync(
            CancellationToken token)
        {
            if (automatic is not null)
            {
                automatic.AdministratorAccess ??= (await ResolveUpdateAdministratorAccessAsync(token)) with
                {
                    KeepUntilQuickInstallerCloses = false,
                    IsBatch = true,
                };
                return automatic.AdministratorAccess;
            }

            // Caching the task rather than the result means later callers await the same
            // resolution instead of starting another.
            updateAdministratorAccessTask ??= ResolveUpdateAdministratorAccessAsync(token);
            updateAdministratorAccess = await updateAdministratorAccessTask;
            return updateAdministratorAccess;
        }

        FENDANIA.App.UI.Diagnostics.StartupTrace.Mark(
            "InstallerBatch.classification.begin",
            $"candidates={updateCandidates.Count}");

        // Each package uid maps to all rows with an update available; for example, three such rows
        // sharing uid X form one group that is handed to each candidate with uid X.
        var groupReferences = Apps.Where(a => a.IsUpdateAvailable)
            .GroupBy(a => a.SoftwareInstaller.PackageUid).ToDictionary(group => group.Key);

        // The list stays index-aligned with updateCandidates, holding null for every row that is
        // not batched.
        var wingetItems = new List<UpdateBatchWorkItem?>(updateCandidates.Count);
        foreach (TItem app in updateCandidates)
        {
            FENDANIA.App.UI.Diagnostics.PerformanceDiagnostics.TraceDebug(
                FENDANIA.App.UI.Diagnostics.PerformanceChannel.Adapters,
                "InstallerBatch.row.classify.begin",
                $"row=\"{FENDANIA.App.UI.Diagnostics.PerformanceDiagnostics.EscapeTraceText(app.AppLogIdentity)}\" type=\"{app.SoftwareInstaller}\"");
            // The pattern matches both a null installer and a portable one, so both are left out
            // of the batch.
            if (app.SoftwareInstaller is not { IsPortable: false })
            {
                wingetItems.Add(null);
                continue;
            }

            // A candidate without an available update has no group here, so null is passed on.
            groupReferences.TryGetValue(app.SoftwareInstaller.PackageUid, out var matchedGroup);
            wingetItems.Add(app.PrepareWingetBatchInstall(matchedGroup?.OfType<TItem>()));
            FENDANIA.App.UI.Diagnostics.PerformanceDiagnostics.TraceDebug(
                FENDANIA.App.UI.Diagnostics.PerformanceChannel.Adapters,
                "InstallerBatch.row.classify.end",
                $"row=\"{FENDANIA.App.UI.Diagnostics.PerformanceDiagnostics.EscapeTraceText(app.AppLogIdentity)}\" winget={wingetItems[^1] is not null}");
        }

        // Outside the quick-installer automatic mode, batching is always allowed. Inside it,
        // batching needs resolved access whose host supports batch winget installs; a null access
        // or a null availability counts as unsupported.
        bool canBatchInstallerBacked = !isAutomaticUntilQuickInstallerCloses ||
            (await RequestAutomaticPackageAdministratorAccessAsync(cancellationToken))?.HostAvailability?.SupportsOperation(
                PrivilegedOperationKind.InstallInternetApplicationWingetBatch) == true;

        // When batching is not allowed, this list is empty and the method returns false.
        List<UpdateBatchWorkItem> pipelineItems =
            [.. wingetItems.Where(a => canBatchInstallerBacked && a is not null).Select(a => a!)];
        if (pipelineItems.Count == 0)
        {
            FENDANIA.App.UI.Diagnostics.StartupTrace.Mark(
                "InstallerBatch.classification.end",
                "path=sequential");
            return false;
        }

        FENDANIA.App.UI.Diagnostics.StartupTrace.Mark(
            "InstallerBatch.pipeline.begin",
            $"batchItems={pipelineItems.Count}");

        // Every row of every item shows the waiting status before any stage starts.
        await UpdateUpdateStatusOnly(pipelineItems.SelectMany(item => item.Items), Loc.Get("Status.WaitingInstallWinget"));

        var completedGroups = 0;
        await AppBatchPipeline.ExecuteAsync(
            pipelineItems,
            fetchAsync: async (item, token) =>
        {
            // The first row stands for the group. Its prepared install is stored on the item, and
            // the apply stage later takes it from there.
            await TryCloseAppBeforeUpdate(item.Items[0], token);
            token.ThrowIfCancellationRequested();
            // Guid.Empty is passed when there is no foreground operation.
            item.SetPreparation(await PrepareUpdateInstallAsync(item.Items[0], true, CurrentForegroundOperation?.OperationId ?? Guid.Empty, token));
            return AppBatchStageResult.Completed;
        }, applyAsync: async (item, token) =>
        {
            var groupItems = item.Items;
            var appInstall = groupItems[0];
            // The rows affected by this package are the group's rows plus other matched rows with
            // the same uid, with duplicate AppKeys removed.
            List<TItem> packageRows = [.. groupItems.Concat(groupedOtherMatchedApps
                .Where(group => group.Key == appInstall.SoftwareInstaller.PackageUid)
                .SelectMany(group => group))
                .DistinctBy(a => a.AppKey)];
            item.BeginStage(InstallUpdateStage);

            // Only an explicit false counts as already current. The same variable is later reused
            // as the group's success flag.
            bool includesAlreadyCurrentApp = appInstall.IsUpdateAvailable is false;
            var batchResult = AppBatchStageResult.Completed;
            // When already current, every package row is treated as reflected, so the settling
            // loop handles them all.
            HashSet<TItem> reflectedRows = includesAlreadyCurrentApp ? [.. packageRows] : [];
            if (includesAlreadyCurrentApp)
            {
                appInstall.SWStatus.StatusText = Loc.Get("Status.AlreadyUpdated");
                automatic?.Mark(groupItems, AutomaticUpdateRunItemReason.AlreadyUpToDate);
            }
            else
            {
                // The state before the install is captured so that VerifyInstallReflectionAsync
                // can tell later whether anything changed.
                foreach (var app in packageRows)
                {
                    app.CaptureInstallObservation();
                }

                try
                {
                    // The first group to get here starts the restore point, and later groups await
                    // the same result. IsBatch is true when there is more than one work item, or
                    // when a restore point will really be created.
                    restorePointTask ??= StartSystemRestorePointAsync(
                        async ct =>
                        {
                            var access = await ResolveUpdateAdministratorAccessAsync(ct);
                            return access with
                            {
                                IsBatch = pipelineItems.Count > 1 ||
                                    (Settings.CreateSystemRestorePoint &&
                                    !ClientBuildIdentity.IsPortable &&
                                    access.HostAvailability?.SupportsOperation(
                                        PrivilegedOperationKind.CreateSystemRestorePoint) == true),
                            };
                        },
                        CreateUpdateSystemRestorePointAsync,
                        token,
                        automatic?.Options.HasRetainedHostAsync);
                    var restorePoint = await restorePointTask;
                    // A restore-point result other than Completed becomes this group's result, and
                    // nothing is installed.
                    if (restorePoint != AppBatchStageResult.Completed)
                    {
                        return restorePoint;
                    }

                    var requiredPrivilege = item.PreparedPrivilegeRequirement;
                    // Only these two requirements resolve administrator access; any other
                    // requirement applies with null access.
                    bool isElevatedUpdate = requiredPrivilege is PrivilegeRequirement.Administrator or
                        PrivilegeRequirement.InstallerManaged;
                    AdministratorAccessResolution? administratorAccess = null;
                    if (isElevatedUpdate && automatic is not null)
                    {
                        // An elevated automatic update needs the retained host; without it, the
                        // group is marked and skipped as a row skip, not a failure.
                        if (!await automatic.Options.HasRetainedHostAsync(token))
                        {
                            automatic.Mark(groupItems, AutomaticUpdateRunItemReason.AdministratorAccessUnavailable);
                            return AppBatchStageResult.RowSkipped(new OperationCanceledException(
                                "The automatic update needs the retained administrator host."));
                        }

                        automatic.AdministratorAccess ??=
                            (await ResolveUpdateAdministratorAccessAsync(token)) with
                            {
                                KeepUntilQuickInstallerCloses = false,
                                IsBatch = true,
                            };
                        administratorAccess = automatic.AdministratorAccess;
                    }
                    else if (isElevatedUpdate)
                    {
                        updateAdministratorAccessTask ??= ResolveUpdateAdministratorAccessAsync(token);
                        administratorAccess = await updateAdministratorAccessTask;
                        updateAdministratorAccess = administratorAccess;
                    }

                    // The preparation stored in the fetch stage is consumed here.
                    var preparation = item.TakePreparation();
                    var applyResult = await ApplyPreparedUpdateInstallAsync(appInstall, preparation,
                        administratorAccess, token);
                    // A failed apply becomes a group failure built from the item's earlier
                    // exceptions and its operation.
                    batchResult = AppBatchPipeline.FromApplyResult(applyResult,
                        () => AppBatchStageResult.Failed(
                            ResolveUpdateGroupFailureException(groupItems, item.PreviousExceptions, null,
                                item.Operation),
                            FailureExpectation.ExpectedExternalOutcome));

                    // From here on, the variable means the apply completed; it controls the
                    // finally block and the settling loop.
                    includesAlreadyCurrentApp = batchResult == AppBatchStageResult.Completed;
                    AppBatchPipeline.ThrowIfCancellationCausedFailure(
                        includesAlreadyCurrentApp, token);

                    if (includesAlreadyCurrentApp)
                    {
                        // All package rows are checked at the same time, and only rows whose
                        // installed state changed are kept.
                        var reflectionResults = await Task.WhenAll(packageRows.Select(async app =>
                            new { App = app, Reflected = await app.VerifyInstallReflectionAsync(token) }));
                        reflectedRows = [.. reflectionResults.Where(result => result.Reflected).Select(result => result.App)];

                        // Only a reflected primary row counts as updated, gets LastUpdated stamped
                        // in UTC, and has its settings saved.
                        if (reflectedRows.Contains(appInstall))
                        {
                            updatedCount++;
                            appInstall.MarkPackageInstallSatisfied();
                            appInstall.AppSettings?.LastUpdated = DateTime.UtcNow;
                            appInstall.RaiseAppSettingsChanged();
                            LocalAppService.Save();
                            automatic?.Mark(
                                groupItems.Where(row => !reflectedRows.Contains(row)),
                                AutomaticUpdateRunItemReason.VersionUnchanged);
                        }
                        else if (automatic is not null)
                        {
                            includesAlreadyCurrentApp = false;
                            automatic.Mark(
                                groupItems,
                                AutomaticUpdateRunItemReason.VersionUnchanged);
                            batchResult = AppBatchStageResult.Failed(
                                new InvalidOperationException(
                                    "The installer reported success, but the installed version did not change."),
                                FailureExpectation.ExpectedExternalOutcome);
                        }
                    }
                }
                catch (PrivilegedHostUnavailableException hostUnavailable)
                {
                    // A missing host fails only this group, while a session failure also cancels
                    // the rest of the batch.
                    return AppBatchStageResult.Failed(hostUnavailable, FailureExpectation.ExpectedExternalOutcome);
                }
                catch (PrivilegedHostSessionFailureException sessionFailure)
                {
                    return AppBatchStageResult.FailedAndCancelBatch(sessionFailure, FailureExpectation.ExpectedExternalOutcome);
                }
                finally
                {
                    // Captured observations are kept only when the apply succeeded; otherwise they
                    // are cleared for every package row.
                    if (!includesAlreadyCurrentApp)
                    {
                        foreach (var app in packageRows)
                        {
                            app.ClearInstallObservation();
                        }
                    }
                }
            }

            // The primary row is settled above, so only the other group rows and the matched rows
            // with the same uid are settled here.
            List<TItem> rowsToSettle = [.. groupItems.Skip(1)];
            rowsToSettle.AddRange(groupedOtherMatchedApps
                .Where(group => group.Key == appInstall.SoftwareInstaller.PackageUid)
                .SelectMany(group => group));

            foreach (TItem row in rowsToSettle)
            {
                // A reflected row is counted and given the primary row's LastUpdated only if it
                // still showed an update after refreshing.
                if (includesAlreadyCurrentApp && reflectedRows.Contains(row))
                {
                    await row.RefreshAppValuesAsync(CancellationToken.None);
                    bool rowHasUpdate = row.IsUpdateAvailable;
                    row.MarkPackageInstallSatisfied();
                    if (rowHasUpdate)
                    {
                        updatedCount++;
                        await row.SetInstallStatusAsync(SWPackageStatus.Completed, true);
                        if (appInstall.AppSettings.LastUpdated is { } copiedLastUpdated)
                        {
                            row.AppSettings?.LastUpdated = copiedLastUpdated;
                        }
                        row.RaiseAppSettingsChanged();
                    }
                    continue;
                }

                // After a success, a row that did not reflect the change is left as it is.
                if (includesAlreadyCurrentApp)
                {
                    continue;
                }

                // Reaching this point means the group did not succeed, so its failure is shown on
                // each related row with an error tone.
                var failure = batchResult.Failure!;
                row.SWStatus.SetException(failure);
                AppRowReporting.PublishStatus(
                    row,
                    StatusFieldChange.Preserve,
                    StatusFieldChange.Set(Loc.Get("Common.ErrorOccured")),
                    StatusPresentationTone.Error,
                    FailureOccurrence.For(failure).Id);
                AppRowReporting.Debug(row, "Related application installation failed");
            }

            // The updates count is refreshed after each group, not once at the end.
            RefreshUpdatesCount();
            return batchResult;
        }, recordTerminal: (item, terminal) =>
        {
            if (terminal.State == AppBatchTerminalState.Completed)
                completedGroups++;
            // The terminal state of every group is recorded; only Completed ones add to
            // completedGroups.
            RecordUpdateGroupTerminal(item, terminal, automatic, CurrentForegroundOperation, cancellationToken);
        }, cancellationToken: cancellationToken,
            requestCancellation: kind => RequestBatchCancellation(CurrentForegroundOperation, kind));
        // For example, with three work items of which two complete, this is false.
        var pipelineCompleted = completedGroups == pipelineItems.Count;

        // The shared counter is added to the property once, after every group has finished.
        UpdatedCount += updatedCount;

        FENDANIA.App.UI.Diagnostics.PerformanceDiagnostics.TraceDebug(
            FENDANIA.App.UI.Diagnostics.PerformanceChannel.Adapters,
            "InstallerBatch.pipeline.end",
            $"completed={pipelineCompleted} operations={pipelineItems.Count}");
        FENDANIA.App.UI.Diagnostics.StartupTrace.Mark(
            "InstallerBatch.pipeline.end",
            $"completed={pipelineCompleted}");
        wingetReady = false;

        return pipelineCompleted;
    }
}
