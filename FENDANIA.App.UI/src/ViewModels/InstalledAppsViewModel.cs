/*
 * Keeps a list of installed-application rows in step with the registry uninstall keys and the
 * current user's MSIX package registrations, enriches those rows with AppPaths data, and runs
 * update checks, installs, repairs and removals for them. Registry change signals from a snapshot
 * monitor and AppPaths dirty notifications both go to one list synchronizer. Its adapter captures
 * a snapshot of registry keys, then applies a full scan, a reconciliation of cached rows with no
 * baseline, or a diff against the last committed snapshot, and on commit may sort the rows and
 * save the cache. AppPaths refreshes run as one refresh-then-reconcile chain guarded by a lock.
 * Enrichment results are staged on detached copies in pending-outcome dictionaries and are copied
 * onto live rows only when the update pipeline commits them, while per-row baseline dictionaries
 * let unchanged rows be skipped.
 */
using ZalnoRia.Core;
using ZalnoRia.Core.Common;
using ZalnoRia.Core.Common.Json;
using ZalnoRia.Core.Windows.Configuration;
using ZalnoRia.Core.Windows.Helpers;
using ZalnoRia.Core.Windows.Registry;
using ZalnoRia.Core.WPF.Helpers;
using ZalnoRia.Core.WPF.Localization;
using ZalnoRia.InstalledApps;
using ZalnoRia.InstalledApps.Models;
using ZalnoRia.InstalledApps.Services;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using FENDANIA.App.Models;
using FENDANIA.App.UI.Diagnostics;
using FENDANIA.App.UI.Logging;
using FENDANIA.App.UI.Operations;
using FENDANIA.App.UI.Presentation;
using FENDANIA.App.UI.Services;
using FENDANIA.Downloader.AppHttpClient.Models;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1;
using FENDANIA.PrivilegedOperations;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace FENDANIA.App.UI.ViewModels
{
    /// <summary>
    /// Rows are InstalledAppViewModel instances identified by their AppKey Guid. Every baseline,
    /// pending-outcome and re-enrichment collection in this class is keyed by that Guid rather than
    /// by row reference, so a row that is rebuilt with the same AppKey inherits or invalidates the
    /// earlier entries.
    /// </summary>
    public class InstalledAppsViewModel : UpdateAppsViewModelBase<InstalledAppViewModel>, IInstalledAppsViewModel, ILocalAppRowHost, IAutomaticUpdateRunTarget, IOrderedViewModel
    {
        // The grid's last sort, written by AppsDataGrid
        public string? OrderedColumnName { get; set; }

        public ListSortDirection OrderedListSortDirection { get; set; }

        /// <summary>
        /// Holds the row fields that AppPaths enrichment can change. Record equality compares all
        /// seven members by value, so capturing a row before and after enrichment and comparing the
        /// two records tells whether enrichment changed anything an update check or the grid would
        /// see.
        /// </summary>
        private sealed record AppPathsUpdateInputSnapshot(
            string? InstallLocation,
            string? InstallExecutable,
            string? InstallExecutableWorkingDirectory,
            ExecutableAssociationConfidence ExecutableAssociationConfidence,
            Version? AppExecVersion,
            Version? AppExecProductVersion,
            string? DisplayVersion)
        {
            /// <summary>
            /// Reads the properties at the moment of the call; the captures before and after
            /// enrichment in ReconcilePendingIdleRows and CollectFreshAppPathsUpdateCandidates
            /// depend on this being taken at the right step.
            /// </summary>
            public static AppPathsUpdateInputSnapshot Capture(InstalledAppViewModel app)
                => new(
                    app.InstallLocation,
                    app.InstallExecutable,
                    app.InstallExecutableWorkingDirectory,
                    app.ExecutableAssociationConfidence,
                    app.AppExecVersion,
                    app.AppExecProductVersion,
                    app.DisplayVersion);
        }

        /// <summary>
        /// Combines the update-check fingerprint, the AppPaths inputs and the publisher, comments,
        /// install date and icon fields into one value. Because the nested records also compare by
        /// value, two captures are equal only when every one of these fields matches.
        /// </summary>
        private sealed record SilentValidationState(
            UpdateCheckFingerprint? UpdateFingerprint,
            AppPathsUpdateInputSnapshot AppPathsInput,
            string? AppPublisher,
            string? Comments,
            DateTime? InstallDateTime,
            string? AppIconFile,
            int AppIconFileIndex,
            bool AppIconFileChangedSinceIconSet)
        {
            public static SilentValidationState Capture(InstalledAppViewModel app)
                => new(
                    CaptureUpdateCheckFingerprint(app),
                    AppPathsUpdateInputSnapshot.Capture(app),
                    app.AppPublisher,
                    app.Comments,
                    app.InstallDateTime,
                    app.AppIconFile,
                    app.AppIconFileIndex,
                    app.AppIconFileChangedSinceIconSet);
        }

        /// <summary>
        /// The per-row key kept in _appPathsEnrichmentBaselines. NeedsAppPathsEnrichment recaptures
        /// it and compares it with the stored one, so a change in the row's name, version,
        /// location, uninstall string, icon, MSIX or update flags, catalog paths, the relevant
        /// AppPaths entries, or the enrichment result recorded last time makes the row enriched
        /// again.
        /// </summary>
        private sealed record AppPathsEnrichmentBaseline(
            string? AppName,
            string? DisplayVersion,
            string? InstallLocation,
            string? UninstallString,
            string? DisplayIcon,
            bool IsMsix,
            bool IsUpdate,
            string? CatalogExecPath,
            string? CatalogVersionFilePath,
            int RelevantAppPathsFingerprint,
            AppPathsUpdateInputSnapshot Result)
        {
            /// <summary>
            /// Each capture filters and hashes the AppPaths entries relevant to this row, so its
            /// cost grows with the size of the AppPaths list and it runs once per row per
            /// comparison.
            /// </summary>
            public static AppPathsEnrichmentBaseline Capture(
                InstalledAppViewModel app,
                IReadOnlyCollection<AppPath> appPaths)
                => new(
                    app.AppName,
                    app.DisplayVersion,
                    app.InstallLocation,
                    app.UninstallString,
                    app.DisplayIcon,
                    app.IsMsix,
                    app.IsUpdate,
                    app.SoftwareInstaller?.ExecPath,
                    app.SoftwareInstaller?.VersionFilePath,
                    GetRelevantAppPathsFingerprint(app, appPaths),
                    AppPathsUpdateInputSnapshot.Capture(app));
        }

        /// <summary>
        /// Counts the dispositions of one reconciliation pass; the adapter uses HasAppliedChanges
        /// to decide whether the pass counts as a change and the logger prints the counters.
        /// </summary>
        private sealed class InstalledAppsReconciliationSummary
        {
            public int Validated { get; private set; }

            public int Unchanged { get; private set; }

            public int Refreshed { get; private set; }

            public int Rebound { get; private set; }

            public int Removed { get; private set; }

            public int Ambiguous { get; private set; }

            public int Retained { get; private set; }

            public int Added { get; private set; }

            /// <summary>
            /// Unchanged rows never count as a change, while Ambiguous and OperationRetained rows
            /// do. Example: ten keys that all come back Unchanged give Validated 10 and
            /// HasAppliedChanges false, so the commit step skips sorting and cache saving.
            /// </summary>
            public bool HasAppliedChanges
                => Refreshed > 0 || Rebound > 0 || Removed > 0 || Ambiguous > 0 || Retained > 0 || Added > 0;

            /// <summary>
            /// Validated is raised for every disposition, including Unchanged; any disposition
            /// value not listed in the switch throws, so a new enum member has to be added here
            /// before it can be recorded.
            /// </summary>
            public void Record(InstalledAppMembershipDisposition disposition)
            {
                Validated++;

                switch (disposition)
                {
                    case InstalledAppMembershipDisposition.Unchanged:
                        Unchanged++;
                        break;
                    case InstalledAppMembershipDisposition.Refreshed:
                        Refreshed++;
                        break;
                    case InstalledAppMembershipDisposition.Rebound:
                        Rebound++;
                        break;
                    case InstalledAppMembershipDisposition.Removed:
                        Removed++;
                        break;
                    case InstalledAppMembershipDisposition.OperationRetained:
                        Retained++;
                        break;
                    case InstalledAppMembershipDisposition.Ambiguous:
                        Ambiguous++;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(disposition), disposition, null);
                }
            }

            /// <summary>
            /// Added rows are counted separately and never raise Validated, since they come from a
            /// registry read rather than from revalidating an existing key.
            /// </summary>
            public void RecordAdded(int count) => Added += count;
        }

        /// <summary>
        /// Result of refreshing one row from the registry: OwnInstallChange can be true only when
        /// the observed version changed and the row consumed a change caused by its own install or
        /// uninstall.
        /// </summary>
        private readonly record struct ObservedRegistryRowRefresh(
            InstalledAppMembershipDisposition Disposition,
            bool ObservedVersionChanged,
            bool OwnInstallChange);

        /// <summary>
        /// One captured registry state. Keys maps each registry key path to the timestamp the
        /// snapshot monitor reports, AppPathsRevision records the AppPaths dirty counter at capture
        /// time, and the three mutable flags are set while the snapshot is applied and read when it
        /// is committed.
        /// </summary>
        private sealed class InstalledRegistrySnapshot(
            Dictionary<string, DateTime> keys,
            bool fullSync,
            long appPathsRevision)
        {
            public Dictionary<string, DateTime> Keys { get; } = keys;

            public bool FullSync { get; } = fullSync;

            public long AppPathsRevision { get; } = appPathsRevision;

            public bool AppliedChanges { get; set; }

            public bool ClassificationChanged { get; set; }

            public bool AtomicUpdateSortApplied { get; set; }
        }

        /// <summary>
        /// Bridges the generic list synchronizer to this view model through three steps:
        /// CaptureAsync builds a snapshot, ApplyAsync reconciles rows against it, and
        /// OnCommittedAsync sorts and saves once a snapshot has been committed.
        /// </summary>
        private sealed class InstalledAppsSyncAdapter(InstalledAppsViewModel owner, IReadOnlyList<RegistryRootSpec> roots)
            : IAppListSyncAdapter<InstalledRegistrySnapshot>
        {
            public Task<InstalledRegistrySnapshot> CaptureAsync(
                InstalledRegistrySnapshot? committedSnapshot,
                bool hasCommittedSnapshot,
                bool fullSync,
                CancellationToken cancellationToken)
            {
                // The capture itself is synchronous; the task returned below is already complete.
                cancellationToken.ThrowIfCancellationRequested();
                // The error callback wraps the cause, logs it at Debug under a
                // failure-classification scope, and throws the wrapped error from inside the
                // callback.
                Dictionary<string, DateTime> keys = RegistrySnapshotMonitor.CaptureSnapshot(roots, ex =>
                {
                    QIAppException error = new("Installed-app registry snapshot capture failed.", ex);
                    using var ownership = owner.BeginBackgroundFailureScope(FailureClassification.UnexpectedProductFailure);
                    OccurrenceLogger.TryLogOccurrence(
                        owner.Logger,
                        FailureOccurrence.For(error),
                        LogLevel.Debug,
                        QuickInstallerEventIds.BackgroundReconciliation,
                        error,
                        "Installed-app registry snapshot capture failed: {Message}",
                        ex.Message);
                    throw error;
                });
                // NotifyAppPathsDirty raises the counter with Interlocked from other threads, so
                // it is read with Volatile; ApplyAsync compares the value stored here with the
                // committed snapshot's value to decide whether AppPaths changed since the last
                // commit.
                return Task.FromResult(new InstalledRegistrySnapshot(
                    keys,
                    fullSync,
                    Volatile.Read(ref owner._appPathsDirtyRevision)));
            }

            public async Task ApplyAsync(
                InstalledRegistrySnapshot? committedSnapshot,
                bool hasCommittedSnapshot,
                InstalledRegistrySnapshot capturedSnapshot,
                bool fullSync,
                CancellationToken cancellationToken)
            {
                using CommonViewModel.StatusPresentationScope? presentationScope = fullSync
                    ? null
                    : owner.SuppressStatusPresentation();
                // The classification string is taken before any row changes so the finally block
                // can tell whether the pass changed a row's presented status or the set of rows.
                string classificationBefore = CaptureClassification(owner.Apps);
                // A visible (non-low-priority) update commit during this pass raises this counter
                // in OnUpdateBatchCommitted; when that happens the classification comparison in
                // finally is skipped, because the visible commit has already dealt with its own
                // status changes.
                long visibleUpdateCommitRevision = Volatile.Read(ref owner._visibleUpdateCommitRevision);
                // IsScanningChanges also raises a change notification for IsBusy, which blocks the
                // maintenance sort and maintenance actions while the pass runs.
                owner.IsScanningChanges = true;
                // Exposing the snapshot lets OnUpdateBatchCommitted set ClassificationChanged and
                // AtomicUpdateSortApplied on it while low-priority update batches commit during
                // this pass.
                owner._activeMaintenanceSnapshot = capturedSnapshot;
                try
                {
                    // Observed local version changes collected during the pass are grouped in this
                    // batch, which closes when the try block is left.
                    using var observedLocalVersionChanges = owner.BeginObservedLocalVersionChangeBatch();
                    // Without a committed snapshot the revision is compared with zero, so any
                    // AppPaths dirty notification since construction counts. Example: captured
                    // revision 3 against committed revision 3 means not dirty; captured 4 against
                    // 3 means dirty.
                    bool appPathsDirty = capturedSnapshot.AppPathsRevision !=
                        (hasCommittedSnapshot ? committedSnapshot!.AppPathsRevision : 0);
                    // A full sync rebuilds every row, so the idle re-enrichment queue is cleared
                    // and the pass always reports applied changes, which makes the commit step
                    // save the cache.
                    if (fullSync)
                    {
                        // Explicit/manual synchronization is an intentional full registry inventory reset.
                        await owner.RunFullScanAsync(cancellationToken);
                        owner.ClearPendingIdleReenrichment();
                        capturedSnapshot.AppliedChanges = true;
                        return;
                    }

                    // First pass after startup. With no rows a full scan builds the list; with
                    // rows loaded from the cache, their keys are revalidated and new registry
                    // entries are added instead of rebuilding the table.
                    if (!hasCommittedSnapshot)
                    {
                        List<InstalledAppViewModel> initialUpdateCandidates = [];
                        bool initialAppliedChanges = false;
                        if (owner.Apps.Count == 0)
                        {
                            await owner.RunFullScanAsync(cancellationToken);
                            owner.ClearPendingIdleReenrichment();
                            initialAppliedChanges = true;
                        }
                        else
                        {
                            InstalledAppsReconciliationSummary initialSummary = await owner.ReconcileWithoutBaselineAsync(
                                initialUpdateCandidates,
                                cancellationToken);
                            initialAppliedChanges = initialSummary.HasAppliedChanges;
                            owner.Logger.LogInformation(
                                "Installed-app cache reconciliation completed. Validated={Validated}; Changed={Changed}; Rebound={Rebound}; Removed={Removed}; Added={Added}.",
                                initialSummary.Validated,
                                initialSummary.Refreshed,
                                initialSummary.Rebound,
                                initialSummary.Removed,
                                initialSummary.Added);
                        }

                        // Idle re-enrichment requests queued earlier, for example by
                        // ReenrichTargetedUpdateCandidateAsync, are drained on every non-full
                        // pass, including this first one.
                        bool initialIdleRowsChanged = owner.ReconcilePendingIdleRows(
                            initialUpdateCandidates,
                            cancellationToken);
                        initialAppliedChanges |= initialIdleRowsChanged;
                        if (appPathsDirty)
                        {
                            initialAppliedChanges |= owner.CollectFreshAppPathsUpdateCandidates(
                                initialUpdateCandidates,
                                cancellationToken);
                        }

                        // All candidates collected by the branches above go to one targeted update
                        // refresh.
                        await owner.RefreshTargetedUpdatesAsync(initialUpdateCandidates, cancellationToken: cancellationToken);
                        capturedSnapshot.AppliedChanges = initialAppliedChanges;
                        return;
                    }

                    List<InstalledAppViewModel> updateCandidates = [];
                    // Compares key paths and timestamps of the two snapshots into Added, Removed
                    // and Modified sets.
                    RegistryChangeSet changes = RegistrySnapshotDiff.Diff(committedSnapshot!.Keys, capturedSnapshot.Keys);
                    // Rows whose registry source was absent are rechecked on every diff-based
                    // pass, even when the diff is empty, because their key may have reappeared
                    // without showing up as a change.
                    bool reconciledRetainedRows = owner.ReconcileSourceAbsentRows(updateCandidates, cancellationToken);
                    bool idleRowsChanged = owner.ReconcilePendingIdleRows(updateCandidates, cancellationToken);
                    bool appPathsValuesChanged = false;
                    // With no registry change, only AppPaths changes and the pending rows can
                    // alter anything.
                    if (changes.IsEmpty)
                    {
                        if (appPathsDirty)
                            appPathsValuesChanged = owner.CollectFreshAppPathsUpdateCandidates(updateCandidates, cancellationToken);
                        await owner.RefreshTargetedUpdatesAsync(updateCandidates, cancellationToken: cancellationToken);
                        capturedSnapshot.AppliedChanges = reconciledRetainedRows || idleRowsChanged || appPathsValuesChanged;
                        return;
                    }

                    // A key listed as both removed and modified is reconciled only once, with keys
                    // compared case-insensitively.
                    List<string> removedOrModified = [.. changes.Removed.Concat(changes.Modified).Distinct(
                        StringComparer.OrdinalIgnoreCase)];
                    InstalledAppsReconciliationSummary reconciliationSummary = owner.ReconcileChangedRegistryKeys(
                        removedOrModified,
                        updateCandidates,
                        cancellationToken);

                    int addedCount = 0;
                    // The registry is read for new entries only when the diff reports added keys.
                    if (changes.Added.Count > 0)
                        addedCount = await owner.AddNewInstalledAppsAsync(updateCandidates, cancellationToken);

                    bool appPathsChanged = false;
                    if (appPathsDirty)
                        appPathsChanged = owner.CollectFreshAppPathsUpdateCandidates(updateCandidates, cancellationToken);

                    // One targeted refresh covers candidates from retained rows, idle rows,
                    // changed keys, new rows and AppPaths enrichment.
                    await owner.RefreshTargetedUpdatesAsync(updateCandidates, cancellationToken: cancellationToken);
                    capturedSnapshot.AppliedChanges = reconciledRetainedRows || idleRowsChanged ||
                                                      reconciliationSummary.HasAppliedChanges || addedCount > 0 ||
                                                      appPathsChanged;
                }
                finally
                {
                    // The flag is ORed so a true value already set by OnUpdateBatchCommitted
                    // during the pass is kept; the comparison runs even when the pass was
                    // cancelled or threw.
                    if (visibleUpdateCommitRevision == Volatile.Read(ref owner._visibleUpdateCommitRevision))
                        capturedSnapshot.ClassificationChanged |=
                            !string.Equals(classificationBefore, CaptureClassification(owner.Apps), StringComparison.Ordinal);
                    // Cleared in finally so later update commits cannot flag a snapshot whose pass
                    // has ended.
                    owner._activeMaintenanceSnapshot = null;
                    owner.IsScanningChanges = false;
                }
            }

            /// <summary>
            /// Orders rows by AppKey and joins entries of the form key formatted as 32 hex digits,
            /// a colon and the integer presented status, separated by '|'. Example: two rows give
            /// "aaa…:2|bbb…:0" whatever their grid order, and the string changes when a row is
            /// added, removed or changes presented status.
            /// </summary>
            private static string CaptureClassification(IEnumerable<InstalledAppViewModel> apps)
                => string.Join('|', apps.OrderBy(static app => app.AppKey)
                    .Select(static app =>
                        $"{app.AppKey:N}:{(int)app.SWStatus.PresentedStatus}"));

            public async Task OnCommittedAsync(
                long revision,
                InstalledRegistrySnapshot committedSnapshot,
                CancellationToken cancellationToken)
            {
                // A pass that applied nothing neither sorts nor saves.
                if (!committedSnapshot.AppliedChanges)
                    return;

                // Sorting here is skipped for full syncs, for passes where an update commit
                // already sorted, while the view is busy, and when automatic sorting by updates is
                // off.
                if (!committedSnapshot.FullSync &&
                    committedSnapshot.ClassificationChanged &&
                    !committedSnapshot.AtomicUpdateSortApplied &&
                    !owner.IsBusy && owner.Settings.AutoSortAppsByUpdates)
                {
                    Stopwatch sortDuration = Stopwatch.StartNew();
                    owner.OnSortAppsByStatus(DispatcherPriority.Background, AppsViewportDisposition.Preserve);
                    sortDuration.Stop();
                    owner.Logger.LogDebug(
                        "Installed-app maintenance sort completed in {DurationMs} ms.",
                        sortDuration.Elapsed.TotalMilliseconds);
                }

                Stopwatch cacheDuration = Stopwatch.StartNew();
                // The cache is saved after every pass that applied changes, including full syncs.
                await owner.SaveAppsLocalAsync();
                cacheDuration.Stop();
                owner.Logger.LogDebug(
                    "Installed-app maintenance cache persistence completed in {DurationMs} ms.",
                    cacheDuration.Elapsed.TotalMilliseconds);
            }
        }

        /// <summary>
        /// The inputs of response-derived executable discovery. Record equality compares all four
        /// members with ordinal, case-sensitive string comparison, while HasSameDiscoveryInputs
        /// compares only the two catalog paths and ignores case, so "C:\App\x.exe" and
        /// "c:\app\X.EXE" count as the same discovery but as different baselines.
        /// </summary>
        private sealed record UpdateEnrichmentInput(
            string? InstallLocation,
            string? ExecPath,
            string? VersionFilePath,
            PlatformType Platform)
        {
            public static UpdateEnrichmentInput Capture(InstalledAppViewModel app)
                => new(
                    app.InstallLocation,
                    app.SoftwareInstaller?.ExecPath,
                    app.SoftwareInstaller?.VersionFilePath,
                    app.Platform);

            public bool HasSameDiscoveryInputs(UpdateEnrichmentInput other)
                => string.Equals(ExecPath, other.ExecPath, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(VersionFilePath, other.VersionFilePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Service that installs, applies prepared packages, resolves administrator access and
        /// creates restore points.
        /// </summary>
        private readonly IAppPackageApplyService _applyService;
        /// <summary>
        /// Set only while ApplyAsync runs; null at all other times.
        /// </summary>
        private InstalledRegistrySnapshot? _activeMaintenanceSnapshot;
        /// <summary>
        /// Raised once per non-low-priority update batch commit; read at the start and end of
        /// ApplyAsync.
        /// </summary>
        private long _visibleUpdateCommitRevision;
        private bool _isScanningChanges;
        private RegistrySnapshotMonitor? _snapshotMonitor;
        /// <summary>
        /// Becomes true when the first AppPaths refresh chain starts and stays true for the
        /// lifetime of the view model.
        /// </summary>
        private bool _appPathsRefreshRequested;
        /// <summary>
        /// Set when a usable cached AppPaths payload let a refresh be postponed; cleared when the
        /// deferral is completed.
        /// </summary>
        private bool _cacheBackedAppPathsRefreshDeferred;
        /// <summary>
        /// Records whether the most recently started refresh ran after client settings had arrived;
        /// StartAppPathsRefreshIfNeeded allows one more refresh while this is false and settings
        /// are now available.
        /// </summary>
        private bool _gotAppPathsWithServerSettings;
        /// <summary>
        /// Whether an AppPaths list was usable when the current refresh chain started;
        /// EnsureAppPathsReadyForUpdateCheck skips waiting in that case.
        /// </summary>
        private bool _currentRefreshStartedWithUsableAppPaths;
        /// <summary>
        /// Counter raised on every AppPaths dirty notification and copied into each captured
        /// registry snapshot.
        /// </summary>
        private long _appPathsDirtyRevision;
        /// <summary>
        /// Read under _appPathsRefreshSync in the refresh paths and also checked without the lock
        /// in several background paths.
        /// </summary>
        private bool _isDisposed;
        private readonly IReadOnlyList<RegistryRootSpec> _watchRoots;
        private readonly IAppListSynchronizer _appListSynchronizer;
        private DateTime? _lastUpdateCheck;
        /// <summary>
        /// Enrichment inputs last applied to each live row; compared in NeedsUpdateEnrichment.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, UpdateEnrichmentInput> _updateEnrichmentBaselines = new();
        /// <summary>
        /// Discovery inputs of staged outcomes not yet committed, so the same discovery is not
        /// started twice.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, UpdateEnrichmentInput> _pendingUpdateEnrichmentInputs = new();
        /// <summary>
        /// Per-row AppPaths enrichment baselines compared in NeedsAppPathsEnrichment.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, AppPathsEnrichmentBaseline> _appPathsEnrichmentBaselines = new();
        /// <summary>
        /// Detached staged copies holding enrichment that is not yet on the live row; update-check
        /// captures read these before the live row.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, InstalledAppViewModel> _pendingAppPathsOutcomes = new();
        /// <summary>
        /// Lets only one response enrichment batch at a time build staged copies and resolve
        /// install locations.
        /// </summary>
        private readonly SemaphoreSlim _updateEnrichmentGate = new(1, 1);
        private readonly object _responseEnrichmentSync = new();
        private readonly HashSet<Guid> _pendingResponseEnrichment = new();
        /// <summary>
        /// The response enrichment worker; replaced under _responseEnrichmentSync only when the
        /// previous worker has completed or from its own finally block.
        /// </summary>
        private Task _currentResponseEnrichment = Task.CompletedTask;
        private bool _isMonitoringEnabled = false;
        private readonly object _appPathsRefreshSync = new();
        /// <summary>
        /// Cancelled in Dispose and disposed only after the refresh, reconciliation and response
        /// enrichment tasks captured there have finished, because those tasks still read its token.
        /// </summary>
        private readonly CancellationTokenSource _appPathsLifetimeCancellation = new();
        private readonly object _pendingIdleReenrichmentSync = new();
        /// <summary>
        /// AppKeys of rows that must be refreshed from the registry and re-enriched on the next
        /// non-full synchronizer pass.
        /// </summary>
        private readonly HashSet<Guid> _pendingIdleReenrichment = new();
        /// <summary>
        /// The current AppPaths refresh and the reconciliation that awaits it; both are replaced
        /// together under _appPathsRefreshSync.
        /// </summary>
        private Task _currentAppPathsRefresh = Task.CompletedTask;
        private Task _currentAppPathsReconciliation = Task.CompletedTask;
        /// <summary>
        /// Priority for the next started refresh; consumed and reset to Ordinary each time a
        /// refresh starts.
        /// </summary>
        private AppPathsRefreshPriority _nextAppPathsRefreshPriority = AppPathsRefreshPriority.Ordinary;

        public InstalledAppsViewModel(IInstalledAppsRepository repository,
            ILoggerFactory logger,
            SettingsModel settings,
            IAppPackageFetchService fetchService,
            IAppPackageApplyService applyService,
            IAppUpdatesService appUpdateService, 
            SWInstallsCacheService swInstallsCacheModel,
            IForegroundOperationRunner foregroundOperationRunner,
            IStatusPresenter? statusPresenter = null)
            : base(logger.CreateLogger<InstalledAppsViewModel>(),
                settings,
                fetchService,
                appUpdateService,
                swInstallsCacheModel,
                foregroundOperationRunner,
                statusPresenter)
        {
            // The rest of construction uses the base class's Settings and Logger.
            _applyService = applyService;

            Logger?.LogDebug("Initializing InstalledAppsViewModel");

            ViewSettings = Settings.AppViewSettings.InstalledAppsSettings;
            // The installed-app list cache lives in the application temp folder.
            CachedAppsFilePath = Path.Combine(AppVariables.AppTempFolder, "InstalledAppsList.json");
            Repository = repository;
            // The AppPaths cache file name includes the machine name, so caches of different
            // machines sharing the temp folder stay separate.
            Repository.AppPathsService.CacheFileName = Path.Combine(AppVariables.AppTempFolder,
                $"AppPaths.{Environment.MachineName}.json");

            // The AppPaths cache is loaded before any event is wired, so HasUsableAppPaths can
            // already be true when the first update check or scan runs.
            Repository.AppPathsService.GetCache();

            // Replaces any blacklist the repository held with a single wildcard name pattern.
            Repository.BlackListAppNames = new List<string> {"QuickInstaller*"};
            // The same roots are used by the snapshot monitor that signals changes and by the
            // adapter that captures snapshots, so both look at the same keys.
            _watchRoots = GetWatchRoots();
            _appListSynchronizer = new AppListSynchronizer<InstalledRegistrySnapshot>(
                new InstalledAppsSyncAdapter(this, _watchRoots), true);

            // In design mode no events are wired and no monitoring starts.
            if (UIHelper.IsInDesignModeStatic)
            {
                return;
            }

            Repository.AppPathsService.AppPathsDirty += AppPathsServiceOnAppPathsDirty;

            Settings.OnInstallsUseCacheChange += SettingsOnInstallsUseCacheChange;
            Settings.OnMsixOriginFilterChanged += SettingsOnMsixOriginFilterChanged;

            try
            {
                // Turning monitoring on starts the registry snapshot monitor; the setter logs its
                // own failures, so this catch mainly covers GetViewSettings.
                IsMonitoringEnabled = true;
                GetViewSettings();

                Logger?.LogDebug("Initializing InstalledAppsViewModel OK");
            }
            catch (Exception ex)
            {
                Logger?.LogCritical(ex, "Critical error loading InstalledAppsViewModel");
            }
        }

        protected override void GetViewSettings()
        {
            // The saved search text is applied once and then cleared in the settings, so it is not
            // restored again on the next start.
            SearchText = ViewSettings.SearchText ?? string.Empty;
            ViewSettings.SearchText = string.Empty;
            // The filter is stored as a short in the view settings and cast back to the enum here.
            SelectedAppsFilter = (AppsFilterType) ViewSettings.FilterAppType;
        }

        protected override void Dispose(bool disposing)
        {
            // Only the managed path does the cleanup; base.Dispose runs in every case except a
            // repeated managed call, which returns before it.
            if (disposing)
            {
                Task currentRefresh;
                Task currentReconciliation;
                Task currentResponseEnrichment;
                // The flag is set under the refresh lock so StartAppPathsRefreshIfNeeded cannot
                // start a new chain after disposal, and the current tasks are read in the same
                // step.
                lock (_appPathsRefreshSync)
                {
                    if (_isDisposed)
                        return;
                    _isDisposed = true;
                    currentRefresh = _currentAppPathsRefresh;
                    currentReconciliation = _currentAppPathsReconciliation;
                }

                lock (_responseEnrichmentSync)
                    currentResponseEnrichment = _currentResponseEnrichment;

                // Unsubscribing first stops new dirty notifications; cancelling the lifetime token
                // then stops the background workers, and the pending staged outcomes and discovery
                // inputs are dropped.
                Repository.AppPathsService.AppPathsDirty -= AppPathsServiceOnAppPathsDirty;
                _appPathsLifetimeCancellation.Cancel();
                _pendingAppPathsOutcomes.Clear();
                _pendingUpdateEnrichmentInputs.Clear();
                // The token source is disposed by a continuation only after all three background
                // tasks finish, so none of them reads a disposed token.
                _ = Task.WhenAll(currentRefresh, currentReconciliation, currentResponseEnrichment)
                    .ContinueWith(
                        static (_, state) => ((CancellationTokenSource)state!).Dispose(),
                        _appPathsLifetimeCancellation,
                        CancellationToken.None,
                        TaskContinuationOptions.ExecuteSynchronously,
                        TaskScheduler.Default);
                // Blocks until the synchronizer has been disposed asynchronously.
                _appListSynchronizer.DisposeAsync().AsTask().GetAwaiter().GetResult();
                // The monitor is unsubscribed before being disposed and the field is cleared.
                if (_snapshotMonitor != null)
                {
                    _snapshotMonitor.Dirty -= OnRegistryDirty;
                    _snapshotMonitor.Dispose();
                    _snapshotMonitor = null;
                }
            }

            base.Dispose(disposing);
        }

        protected override Predicate<object> GetFilterAppView()
        {
            // The MSIX origin settings are read when the predicate is built, not on each
            // evaluation.
            Predicate<object?> basePredicate = base.GetFilterAppView();
            bool showStore = Settings.ShowMsixStoreApps;
            bool showSystem = Settings.ShowMsixSystemApps;

            return (obj) =>
            {
                if (!basePredicate(obj))
                    return false;
                // Non-MSIX rows pass whenever the base predicate does; MSIX rows of unknown origin
                // are always shown, and origins not listed are shown when either setting is on.
                if (obj is InstalledAppViewModel app && app.IsMsix)
                    return app.MsixOrigin switch
                    {
                        MsixOrigin.MicrosoftStore => showStore,
                        MsixOrigin.System => showSystem,
                        MsixOrigin.Unknown => true,
                        _ => showStore || showSystem
                    };
                return true;
            };
        }

        public InstalledAppsViewSettings ViewSettings { get; }

        public IInstalledAppsRepository Repository { get; }

        protected override int CalculateAppsTotalCount()
        {
            // Applies the same origin rules as the filter but not the base predicate. Example: 100
            // rows with 10 Store MSIX packages and the Store setting off gives 90.
            bool showStore = Settings.ShowMsixStoreApps;
            bool showSystem = Settings.ShowMsixSystemApps;

            return Apps.Count(app => app is not { IsMsix: true } || app.MsixOrigin switch
            {
                MsixOrigin.MicrosoftStore => showStore,
                MsixOrigin.System => showSystem,
                MsixOrigin.Unknown => true,
                _ => showStore || showSystem
            });
        }

        public new AppsFilterType SelectedAppsFilter
        {
            get => base.SelectedAppsFilter;
            set
            {
                base.SelectedAppsFilter = value;
                // Each assignment is mirrored into the view settings as a short.
                ViewSettings.FilterAppType = (short) base.SelectedAppsFilter;
            }
        }

        public bool IsScanningChanges
        {
            get => _isScanningChanges;
            set
            {
                SetProperty(ref _isScanningChanges, value);
                // IsBusy includes the scanning state, so its binding is refreshed too.
                OnPropertyChanged(nameof(IsBusy));
            }
        }

        private void SettingsOnInstallsUseCacheChange(object? sender, EventArgs e)
        {
            // Saves the local cache when the cache setting changes.
            SaveLocalCache();
        }

        private void SettingsOnMsixOriginFilterChanged(object? sender, EventArgs e)
        {
            // The filter is reapplied and the total recounted, since both use the MSIX origin
            // settings.
            FilterApps();
            RecalculateAppsTotalCount();
        }

        public override bool UseLocalCache
        {
            // Read from settings on each access, so it follows setting changes immediately.
            get => Settings.InstallsUseCache;
        }

        public override string CachedAppsFilePath { get; }

        /// <summary>
        /// Refreshes of the cached source run as silent maintenance, cancelled by the lifetime
        /// token.
        /// </summary>
        protected override bool RunCachedSourceRefreshAsSilentMaintenance => true;

        protected override CancellationToken CachedSourceRefreshMaintenanceCancellationToken
            => _appPathsLifetimeCancellation.Token;

        /// <summary>
        /// A cached-source refresh is a normal synchronizer pass, so it goes through ApplyAsync
        /// like any registry change.
        /// </summary>
        protected override Task RefreshCachedAppsSourceAsync(CancellationToken ct)
            => _appListSynchronizer.ReconcileAsync(ct);

        /// <summary>
        /// Rows whose registry source is absent are not written to the cache.
        /// </summary>
        protected override IReadOnlyList<InstalledAppViewModel> CreateCacheSnapshot()
            => Apps.Where(app => app.IsSourcePresent).ToList();

        /// <summary>
        /// A missing or unreadable cache file yields null rather than an empty list.
        /// </summary>
        protected override List<InstalledAppViewModel>? ReadCachedApps(string cachedAppsFilePath)
            => JsonFileHelper.ReadJsonFile<List<InstalledAppModel>>(cachedAppsFilePath)?
                .Select(app => new InstalledAppViewModel(this, app))
                .ToList();

        /// <summary>
        /// Rows whose registry source is absent never take part in update checks.
        /// </summary>
        protected override bool IsEligibleForUpdateCheck(InstalledAppViewModel app)
            => app.IsSourcePresent && base.IsEligibleForUpdateCheck(app);

        protected override bool CanRunSilentMaintenance(InstalledAppViewModel app)
        {
            // Any operation state other than None allows silent maintenance; otherwise only a
            // presented progress or processing status does.
            if (app.SWStatus.OperationState != AppOperationState.None)
                return true;

            SWPackageStatus status = app.SWStatus.PresentedStatus;
            return status is SWPackageStatus.ProgressChanged
                or SWPackageStatus.Processing;
        }

        protected override bool PreserveVisibleMaintenanceState => true;

        protected override AppSoftwareRequest CaptureUpdateCheckRequest(InstalledAppViewModel app)
        {
            // An update check uses the staged AppPaths outcome when one is pending, so the request
            // reflects enrichment not yet copied onto the live row, while the live row's AppKey is
            // kept.
            InstalledAppViewModel source = _pendingAppPathsOutcomes.TryGetValue(app.AppKey, out InstalledAppViewModel? staged)
                ? staged
                : app;
            return AppSoftwareRequestMapper.MapToAppSoftwareRequest(source, app.AppKey);
        }

        protected override bool HasPendingSilentOutcome(InstalledAppViewModel app)
            => _pendingAppPathsOutcomes.ContainsKey(app.AppKey);

        /// <summary>
        /// Installer and submission captures follow the same staged-first rule as the update-check
        /// request.
        /// </summary>
        protected override SWInstaller? CaptureCurrentInstaller(InstalledAppViewModel app)
            => _pendingAppPathsOutcomes.TryGetValue(app.AppKey, out InstalledAppViewModel? staged)
                ? staged.SoftwareInstaller
                : app.SoftwareInstaller;

        protected override SWAppSubmission? CaptureCurrentSubmission(InstalledAppViewModel app)
            => _pendingAppPathsOutcomes.TryGetValue(app.AppKey, out InstalledAppViewModel? staged)
                ? staged.Submission
                : app.Submission;

        protected override object CaptureSilentValidationState(InstalledAppViewModel app)
            => SilentValidationState.Capture(app);

        /// <summary>
        /// A new staging copy is made from the pending outcome when one exists, so it builds on
        /// pending enrichment instead of the older live values.
        /// </summary>
        protected override InstalledAppViewModel CreateSilentStagingCopy(InstalledAppViewModel app)
        {
            InstalledAppViewModel source = _pendingAppPathsOutcomes.TryGetValue(app.AppKey, out InstalledAppViewModel? staged)
                ? staged
                : app;
            return (InstalledAppViewModel)source.CreateDetachedStagingCopy();
        }

        protected override void ApplySilentStagingOutcome(InstalledAppViewModel live, InstalledAppViewModel staged)
        {
            // After the base copies the outcome onto the live row, the pending entry is removed if
            // it is the one staged, and both baselines are recorded from the live row.
            base.ApplySilentStagingOutcome(live, staged);
            RemoveCommittedAppPathsOutcome(live.AppKey, staged);
            RememberCommittedEnrichment(live);
        }

        protected override void ApplyVisibleStagingOutcome(InstalledAppViewModel live, InstalledAppViewModel staged)
        {
            // The outcome counts as pending only if the staged copy is that outcome or was
            // detached from it, so a newer outcome staged later is not mistaken for this one.
            bool pendingOutcome = _pendingAppPathsOutcomes.TryGetValue(live.AppKey, out InstalledAppViewModel? outcome) &&
                                  (ReferenceEquals(staged, outcome) || staged.WasDetachedFrom(outcome));
            if (pendingOutcome)
            {
                // Baselines are taken from the outcome before the base method copies it, and the
                // pending entry is removed only afterwards.
                RememberAppPathsEnrichment(outcome!, Repository.AppPathsService.GetAppPathsList());
                _updateEnrichmentBaselines[live.AppKey] = UpdateEnrichmentInput.Capture(outcome!);
            }

            base.ApplyVisibleStagingOutcome(live, staged);
            if (pendingOutcome)
                RemoveCommittedAppPathsOutcome(live.AppKey, staged);
        }

        /// <summary>
        /// Visible checks commit pending outcomes at Normal dispatcher priority; commits without a
        /// catalog use Background priority.
        /// </summary>
        protected override void ApplyPendingSilentOutcomesForVisibleCheck(IReadOnlyList<InstalledAppViewModel> apps)
            => ApplyPendingAppPathsOutcomes(apps, DispatcherPriority.Normal);

        protected override void CommitPendingSilentOutcomesWithoutCatalog(IReadOnlyList<InstalledAppViewModel> apps)
            => ApplyPendingAppPathsOutcomes(apps, DispatcherPriority.Background);

        protected override void OnUpdateBatchCommitted(
            IReadOnlyCollection<InstalledAppViewModel> apps,
            UpdateRefreshReason reason,
            bool lowPriority,
            bool classificationChanged)
        {
            // A visible commit only raises the revision that ApplyAsync uses to skip its own
            // classification comparison.
            base.OnUpdateBatchCommitted(apps, reason, lowPriority, classificationChanged);
            if (!lowPriority)
            {
                Interlocked.Increment(ref _visibleUpdateCommitRevision);
                return;
            }

            // Low-priority commits queue response-derived enrichment and flag the running
            // maintenance snapshot when the classification changed.
            QueueResponseEnrichment(apps);
            if (classificationChanged && _activeMaintenanceSnapshot != null)
                _activeMaintenanceSnapshot.ClassificationChanged = true;

            // Sorting here is skipped for automatic-update runs, for batches with no
            // classification change, while busy, and when automatic sorting is off; marking the
            // snapshot then stops OnCommittedAsync from sorting again.
            if (reason == UpdateRefreshReason.AutomaticUpdate || !classificationChanged || IsBusy ||
                !Settings.AutoSortAppsByUpdates)
                return;

            Stopwatch sortDuration = Stopwatch.StartNew();
            OnSortAppsByStatus(DispatcherPriority.Background, AppsViewportDisposition.Preserve);
            sortDuration.Stop();
            if (_activeMaintenanceSnapshot != null)
                _activeMaintenanceSnapshot.AtomicUpdateSortApplied = true;
            Logger.LogDebug(
                "Installed-app maintenance sort completed in atomic update commit in {DurationMs} ms.",
                sortDuration.Elapsed.TotalMilliseconds);
        }

        private void ApplyPendingAppPathsOutcomes(IReadOnlyList<InstalledAppViewModel> apps, DispatcherPriority priority)
        {
            // Runs through WpfHelper.Invoke at the given dispatcher priority; rows without a
            // pending outcome are skipped.
            WpfHelper.Invoke(() =>
            {
                foreach (InstalledAppViewModel app in apps)
                {
                    if (!_pendingAppPathsOutcomes.TryGetValue(app.AppKey, out InstalledAppViewModel? staged))
                        continue;

                    app.ApplyDetachedStagingOutcome(staged, false);
                    RemoveCommittedAppPathsOutcome(app.AppKey, staged);
                    RememberCommittedEnrichment(app);
                }
            }, priority);
        }

        private void RemoveCommittedAppPathsOutcome(Guid appKey, InstalledAppViewModel staged)
        {
            // Removes only when the staged copy is the current pending outcome or was detached
            // from it, and the key-and-value TryRemove leaves the entry in place if another thread
            // stored a newer outcome after the check.
            if (!_pendingAppPathsOutcomes.TryGetValue(appKey, out InstalledAppViewModel? current) ||
                (!ReferenceEquals(staged, current) && !staged.WasDetachedFrom(current)))
                return;

            _pendingAppPathsOutcomes.TryRemove(new KeyValuePair<Guid, InstalledAppViewModel>(appKey, current));
            // The pending discovery input is dropped with the outcome, so NeedsUpdateEnrichment
            // compares against the baseline again.
            _pendingUpdateEnrichmentInputs.TryRemove(appKey, out _);
        }

        private void RememberCommittedEnrichment(InstalledAppViewModel app)
        {
            // Both baselines are recorded from the same current AppPaths list.
            RememberAppPathsEnrichment(app, Repository.AppPathsService.GetAppPathsList());
            RememberUpdateEnrichment(app);
        }

        private void RequestFullSync()
        {
            // Fire-and-forget; failures are logged or reported inside ObserveFullSyncAsync.
            _ = ObserveFullSyncAsync();
        }

        private async Task ObserveFullSyncAsync()
        {
            try
            {
                await _appListSynchronizer.FullSyncAsync(_appPathsLifetimeCancellation.Token);
            }
            catch (ObjectDisposedException ex) when (_isDisposed)
            {
                using var ownership = BeginBackgroundFailureScope(FailureClassification.InternalCancellation);
                OccurrenceLogger.TryLogOccurrence(
                    Logger,
                    FailureOccurrence.For(ex),
                    LogLevel.Debug,
                    QuickInstallerEventIds.BackgroundReconciliation,
                    ex,
                    "A delayed installed-app cache reconciliation stopped while the view was shutting down.");
            }
            catch (Exception ex)
            {
                BackgroundFailureBoundaryPolicy provenance =
                    BackgroundFailureProvenance.ForProductPhase(ex);
                ReportBackgroundFailure(ex, "automatic installed-app reconciliation", provenance.Ownership,
                    provenance.Expectation, _appPathsLifetimeCancellation.Token);
            }
        }

        protected override void OnGotLocalApps()
        {
            // Directory sizes are computed only when that setting is on.
            if (Settings.GetDirSizes)
            {
                GetDirSizesAsync();
            }
        }

        public override bool HideRelatedApps => false;

        protected override void AddNewApp(IList appModels, InstalledAppViewModel appModel)
        {
            // Rows without a registry key are never added.
            if (appModel.RegKey is null)
            {
                Logger.LogDebug("Skipped adding {AppDisplayName}, registry key does not exits.", appModel.AppDisplayName);
                return;
            }

            // Remembered state is attached before the row joins the list; the Contains check
            // avoids adding a row that is already in it.
            AttachRememberedState([appModel]);
            if (!appModels.Contains(appModel))
            {
                appModels.Add(appModel);
            }

            // Every added row has monitoring turned on and its command states refreshed.
            appModel.IsMonitoringEnabled = true;
            appModel.RaiseCanExecuteCommands();
        }

        public sealed override bool IsMonitoringEnabled
        {
            get => _isMonitoringEnabled;
            set
            {
                // Returns early when the value does not change, so repeated assignments do not
                // restart or suspend the monitor.
                if (!SetProperty(ref _isMonitoringEnabled, value)) return;

                if (UIHelper.IsInDesignModeStatic)
                {
                    return;
                }

                try
                {
                    if (value)
                    {
                        // Turning on creates or resumes the monitor, while turning off only
                        // suspends it; failures are logged and not rethrown.
                        StartSnapshotMonitor();
                    }
                    else
                    {
                        _snapshotMonitor?.Suspend();
                    }

                    Logger?.LogDebug("Registry monitoring {MonitoringState}", value ? "enabled" : "disabled");
                }
                catch (Exception ex)
                {
                    using var ownership = BeginBackgroundFailureScope(FailureClassification.UnexpectedProductFailure);
                    OccurrenceLogger.TryLogOccurrence(Logger, FailureOccurrence.For(ex), LogLevel.Error,
                        QuickInstallerEventIds.BackgroundReconciliation, ex, "Error toggling registry monitoring");
                }

            }
        }

        private void StartSnapshotMonitor()
        {
            // The monitor is created once with a three-second settle delay in signal-only mode;
            // its errors are logged at Debug and later enables resume it.
            if (_snapshotMonitor == null)
            {
                _snapshotMonitor = new RegistrySnapshotMonitor(_watchRoots)
                {
                    SettleDelay = TimeSpan.FromSeconds(3),
                    SignalOnly = true
                };
                _snapshotMonitor.Dirty += OnRegistryDirty;
                _snapshotMonitor.Error += (_, ex) =>
                {
                    using var ownership = BeginBackgroundFailureScope(FailureClassification.UnexpectedProductFailure);
                    OccurrenceLogger.TryLogOccurrence(Logger, FailureOccurrence.For(ex), LogLevel.Debug,
                        QuickInstallerEventIds.BackgroundReconciliation, ex,
                        "RegistrySnapshotMonitor error: {Message}", ex.Message);
                };
                _snapshotMonitor.Start();
            }
            else
            {
                _snapshotMonitor.Resume();
            }
        }

        #region Fetching registry

        private static List<RegistryRootSpec> GetWatchRoots()
        {
            // Capacity four matches a 64-bit system, which yields four roots; a 32-bit system
            // yields three.
            var roots = new List<RegistryRootSpec>(4);
            // On a 64-bit system the 32-bit registry view and the 64-bit view of the machine
            // uninstall key are watched separately; otherwise only the default view is used.
            if (Environment.Is64BitOperatingSystem)
            {
                roots.Add(new RegistryRootSpec(
                    @"HKEY_LOCAL_MACHINE\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
                    RegistryView.Registry32));
                roots.Add(new RegistryRootSpec(
                    @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Uninstall",
                    RegistryView.Registry64));
            }
            else
            {
                roots.Add(new RegistryRootSpec(
                    @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Uninstall",
                    RegistryView.Default));
            }

            roots.Add(new RegistryRootSpec(
                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Uninstall",
                RegistryView.Default));

            // MSIX package registrations of the current user.
            roots.Add(new RegistryRootSpec(
                @"HKEY_CURRENT_USER\SOFTWARE\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages",
                RegistryView.Default));

            return roots;
        }

        private void OnRegistryDirty(object? sender, EventArgs args)
        {
            // Changes are ignored while monitoring is off; otherwise the source is only marked
            // dirty and the synchronizer decides when to run a pass.
            if (!IsMonitoringEnabled) return;

            Logger?.LogDebug("Installed-app registry source marked dirty.");
            _appListSynchronizer.NotifySourceDirty();
        }

        // Bound the interactive update-check wait for AppPaths separately so a slow server response
        // cannot cancel the entire update check. Any late AppPaths completion is still consumed by
        // the next update check's explicit wait.
        protected virtual TimeSpan AppPathsUpdateCheckReadinessTimeout => TimeSpan.FromMinutes(2);

        /// <summary>
        /// False when the list is null or empty.
        /// </summary>
        protected virtual bool HasUsableAppPaths => Repository.AppPathsService.AppPathsList?.Count > 0;

        protected virtual Task RefreshAppPathsCoreAsync(AppPathsRefreshPriority priority)
            => Repository.AppPathsService.RefreshAppPathsAsync(priority);

        private async Task<bool> RunFreshAppPathsRefreshAsync(AppPathsRefreshPriority priority)
        {
            // Returns false after reporting a failure, so the chained reconciliation is skipped.
            Logger.LogDebug("Refreshing AppPathsService with {Priority} priority...", priority);
            try
            {
                await RefreshAppPathsCoreAsync(priority);
                return true;
            }
            catch (Exception ex)
            {
                ReportBackgroundFailure(
                    ex,
                    "AppPaths refresh",
                    FailureOwnership.ExternalDependency,
                    FailureExpectation.ExpectedExternalOutcome,
                    _appPathsLifetimeCancellation.Token);
                return false;
            }
        }

        private async Task RunFreshAppPathsReconciliationAsync(Task<bool> refresh)
        {
            // Reconciliation waits for the refresh and runs only if it succeeded and the view
            // model is not disposed.
            if (!await refresh || _isDisposed)
                return;

            try
            {
                // Runs with the lifetime token, so disposal cancels it; a disposal race is logged
                // at Debug and anything else is reported.
                await ReconcileFreshAppPathsAsync(_appPathsLifetimeCancellation.Token);
                Logger.LogDebug("Refreshing AppPathsService completed");
            }
            catch (ObjectDisposedException ex) when (_isDisposed)
            {
                using var ownership = BeginBackgroundFailureScope(FailureClassification.InternalCancellation);
                OccurrenceLogger.TryLogOccurrence(
                    Logger,
                    FailureOccurrence.For(ex),
                    LogLevel.Debug,
                    QuickInstallerEventIds.BackgroundReconciliation,
                    ex,
                    "AppPaths reconciliation stopped while the installed-app view was shutting down.");
            }
            catch (Exception ex)
            {
                BackgroundFailureBoundaryPolicy provenance =
                    BackgroundFailureProvenance.ForProductPhase(ex);
                ReportBackgroundFailure(ex, "AppPaths reconciliation", provenance.Ownership,
                    provenance.Expectation, _appPathsLifetimeCancellation.Token);
            }
        }

        /// <summary>
        /// Relays the service's dirty event into NotifyAppPathsDirty.
        /// </summary>
        private void AppPathsServiceOnAppPathsDirty(object? sender, EventArgs e) => NotifyAppPathsDirty();

        protected virtual void NotifyAppPathsDirty()
        {
            if (_isDisposed)
                return;

            // Raising the revision makes the next captured snapshot differ from the committed one,
            // which makes ApplyAsync collect fresh AppPaths candidates.
            Interlocked.Increment(ref _appPathsDirtyRevision);
            _appListSynchronizer.NotifySourceDirty();
        }

        protected virtual async Task ReconcileFreshAppPathsAsync(CancellationToken ct)
        {
            // Marks AppPaths dirty and then awaits FlushAsync on the synchronizer before
            // returning.
            NotifyAppPathsDirty();
            await _appListSynchronizer.FlushAsync(ct);
        }

        #endregion

        #region GetAppPaths

        private async Task EnsureGotAppPaths(bool wait, bool force, CancellationToken ct)
        {
            // A caller without a token gets a three-minute timeout token instead.
            try
            {
                using CancellationTokenSource? timeout =
                    ct == default || ct == CancellationToken.None ? new CancellationTokenSource(TimeSpan.FromMinutes(3)) : null;
                if (ct == default || ct == CancellationToken.None)
                    ct = timeout!.Token;
                // AppPaths is an optional enrichment for update checking. Once an existing payload is usable,
                // a routine or background reserve should not block shared installed-app reconciliation.
                if (!force && HasUsableAppPaths)
                {
                    DeferCacheBackedAppPathsRefresh();
                    return;
                }
                // Starts a chain when the rules allow, then waits only for the refresh response,
                // not for the reconciliation after it.
                StartAppPathsRefreshIfNeeded(force);
                if (wait)
                    await WaitForAppPathsRefresh(ct);
            }
            catch (Exception ex)
            {
                // During a foreground operation failures propagate to that operation; otherwise
                // they are reported as background failures.
                if (CurrentForegroundOperation is not null)
                    throw;

                ReportBackgroundFailure(
                    ex,
                    "installed-application AppPaths preparation",
                    FailureOwnership.ExternalDependency,
                    FailureExpectation.ExpectedExternalOutcome,
                    ct);
            }
        }

        protected override async Task PrepareForUpdateCheckAsync(CancellationToken ct)
            => await EnsureAppPathsReadyForUpdateCheck(ct);

        protected override async Task<bool> ReenrichTargetedUpdateCandidateAsync(
            InstalledAppViewModel app,
            CancellationToken ct)
        {
            // Queues the row, marks the source dirty and awaits a flush, so the next pass drains
            // the queued row before eligibility is judged.
            ct.ThrowIfCancellationRequested();
            // Queue the row for idle re-enrichment and let the synchronizer drain it before the
            // row is judged eligible again.
            QueuePendingIdleReenrichment(app.AppKey);
            _appListSynchronizer.NotifySourceDirty();
            await _appListSynchronizer.FlushAsync(ct);
            // The row must still be the same listed object, have a present registry source and
            // pass the eligibility check.
            return Apps.Contains(app) && app.IsSourcePresent && IsEligibleForUpdateCheck(app);
        }

        private bool ReconcilePendingIdleRows(ICollection<InstalledAppViewModel> updateCandidates, CancellationToken ct)
        {
            List<Guid> identities;
            // The queue is copied under its lock and processed outside it.
            lock (_pendingIdleReenrichmentSync)
                identities = [.. _pendingIdleReenrichment];

            bool changedVisibleRows = false;
            foreach (Guid identity in identities)
            {
                ct.ThrowIfCancellationRequested();
                var row = Apps.FirstOrDefault(candidate => candidate.AppKey == identity);
                // Resolve the request by identity rather than by the queued object.
                if (row is null)
                {
                    // A queued AppKey with no row in the list is dropped.
                    RemovePendingIdleReenrichment(identity);
                    continue;
                }

                if (IsCatalogMutationBusy(row))
                {
                    // Keep the request while a foreground operation owns this row.
                    continue;
                }

                // The AppPaths inputs and update fingerprint are captured before the registry
                // refresh so any resulting change can be reported.
                AppPathsUpdateInputSnapshot before = AppPathsUpdateInputSnapshot.Capture(row);
                UpdateCheckFingerprint? beforeUpdateFingerprint = CaptureUpdateCheckFingerprint(row);
                InstalledAppMembershipDisposition disposition = row.RefreshFromRegistryChange();
                if (disposition == InstalledAppMembershipDisposition.Removed)
                {
                    // A row whose registry entry disappeared is removed from the list and
                    // dequeued.
                    RemoveApp(row, row.DisplayName ?? string.Empty, updateUi: false);
                    RemovePendingIdleReenrichment(identity);
                    changedVisibleRows = true;
                    continue;
                }

                if (disposition == InstalledAppMembershipDisposition.Rebound)
                {
                    // A rebound row takes over its registry key, so other rows with the same key
                    // are removed.
                    RemoveDuplicateRegistryRows(row);
                    changedVisibleRows = true;
                }

                // Idle rows are enriched on the live row directly, not through a staged copy, and
                // the baseline is recorded straight away.
                if (Apps.Contains(row))
                {
                    AppPathCollection appPaths = Repository.AppPathsService.GetAppPathsList();
                    ApplyAppPathsEnrichment(row, appPaths, ct);
                    RememberAppPathsEnrichment(row, appPaths);
                    updateCandidates.Add(row);
                }

                // The pass counts as changed when either capture differs from the one taken before
                // the refresh.
                if (AppPathsUpdateInputSnapshot.Capture(row) != before ||
                    CaptureUpdateCheckFingerprint(row) != beforeUpdateFingerprint)
                {
                    changedVisibleRows = true;
                }
                // Processed rows are dequeued; rows skipped as busy stay queued for a later pass.
                RemovePendingIdleReenrichment(identity);
            }
            return changedVisibleRows;
        }

        private void RemovePendingIdleReenrichment(Guid identity)
        {
            lock (_pendingIdleReenrichmentSync)
                _pendingIdleReenrichment.Remove(identity);
        }

        private void QueuePendingIdleReenrichment(Guid identity)
        {
            lock (_pendingIdleReenrichmentSync)
                _pendingIdleReenrichment.Add(identity);
        }

        private void ClearPendingIdleReenrichment()
        {
            // Used after a full scan, which rebuilds every row.
            lock (_pendingIdleReenrichmentSync)
                _pendingIdleReenrichment.Clear();
        }
        /// <summary>
        /// Update checks may start before AppPaths data finishes loading. When a cache is already
        /// available, use it immediately and let a newer response reconcile later.
        /// </summary>
        private async Task EnsureAppPathsReadyForUpdateCheck(CancellationToken ct)
        {
            // Caller cancellation is rethrown; any other failure is reported and the update check
            // continues with the current row values.
            try
            {
                // A usable cache is used at once and the refresh is deferred.
                if (HasUsableAppPaths)
                {
                    DeferCacheBackedAppPathsRefresh();
                    return;
                }
                // Without usable data a refresh is started when allowed, since the check otherwise
                // has nothing to enrich with.
                StartAppPathsRefreshIfNeeded(force: false);

                // Can pass only if data became usable since the earlier check. Example: usable
                // data now exists but the current refresh started without usable data and its
                // reconciliation is still running, so the check waits; once that reconciliation
                // completes it would not.
                lock (_appPathsRefreshSync)
                {
                    // Proceed without waiting when usable AppPaths exist and either the current refresh
                    // started with usable data or its reconciliation has already completed.
                    if (HasUsableAppPaths && (!(_appPathsRefreshRequested && !_currentRefreshStartedWithUsableAppPaths) ||
                                              _currentAppPathsReconciliation.IsCompleted))
                        return;
                }

                // The wait has its own timeout linked with the caller's token, so a slow response
                // limits only this wait.
                using var timeout = new CancellationTokenSource(AppPathsUpdateCheckReadinessTimeout);
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
                try
                {
                    await WaitForAppPaths(linked.Token);
                }
                catch (OperationCanceledException ex) when (timeout.IsCancellationRequested && !ct.IsCancellationRequested)
                {
                    using var ownership = BeginBackgroundFailureScope(FailureClassification.ExpectedExternalOutcome);
                    OccurrenceLogger.TryLogOccurrence(Logger, FailureOccurrence.For(ex), LogLevel.Warning,
                        QuickInstallerEventIds.BackgroundReconciliation, ex,
                        "AppPaths readiness timed out after {Timeout}. Continuing update check with existing installed-app values.",
                        AppPathsUpdateCheckReadinessTimeout);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                ReportBackgroundFailure(ex,
                    "AppPaths readiness; continuing update check with existing installed-app values",
                    FailureOwnership.ExternalDependency, FailureExpectation.ExpectedExternalOutcome, ct);
            }
        }

        /// <summary>
        /// A cache-backed first run is useful without AppPaths. Defer only when no AppPaths request
        /// exists; otherwise let that explicit request own the refresh.
        /// </summary>
        private void DeferCacheBackedAppPathsRefresh()
        {
            // A deferral is recorded only when no refresh has ever been requested.
            lock (_appPathsRefreshSync)
            {
                if (!_isDisposed && !_appPathsRefreshRequested)
                    _cacheBackedAppPathsRefreshDeferred = true;
            }
        }

        /// <summary>
        /// Starts the one deferred refresh only after the foreground operation or startup workflow
        /// that produced its cached state has finished or been cancelled.
        /// </summary>
        private void CompleteCacheBackedAppPathsDeferral(bool startRefresh)
        {
            lock (_appPathsRefreshSync)
            {
                // Only an outstanding deferral is completed; startRefresh false just clears it.
                if (_isDisposed || !_cacheBackedAppPathsRefreshDeferred)
                    return;

                _cacheBackedAppPathsRefreshDeferred = false;
                if (!startRefresh)
                    return;

                // The deferred refresh runs at Background priority and starts outside the lock.
                _nextAppPathsRefreshPriority = AppPathsRefreshPriority.Background;
            }

            StartAppPathsRefreshIfNeeded(force: false);
        }

        /// <summary>
        /// A cancelled cached startup clears the deferral without refreshing.
        /// </summary>
        protected override void OnCachedStartupWorkflowTerminated(bool cancelled)
            => CompleteCacheBackedAppPathsDeferral(!cancelled);

        protected override void OnVisibleUpdateCheckTerminated()
        {
            // While the cached startup workflow is still active, the deferral is left for that
            // workflow to complete.
            if (!IsCachedStartupWorkflowActive)
                CompleteCacheBackedAppPathsDeferral(startRefresh: true);
        }

        /// <summary>
        /// Starts at most one AppPaths refresh/reconciliation chain.
        /// Once a refresh has been requested under the currently known settings, routine paths do not
        /// start a new full refresh merely because that prior request has not finished. After client
        /// settings arrive, one additional refresh may be requested so the server's settings-based
        /// collection policy can supersede the no-settings response.
        /// </summary>
        protected virtual void StartAppPathsRefreshIfNeeded(bool force)
        {
            lock (_appPathsRefreshSync)
            {
                // Nothing starts while a chain is running or after disposal.
                if (_isDisposed || !_currentAppPathsRefresh.IsCompleted || !_currentAppPathsReconciliation.IsCompleted)
                {
                    return;
                }

                // Example: a first call before client settings arrive starts a refresh and records
                // false; after settings arrive one further call starts again and records true;
                // later calls return unless forced.
                if (!force && _appPathsRefreshRequested && (_gotAppPathsWithServerSettings || !Settings.GotClientSettings))
                {
                    return;
                }

                _appPathsRefreshRequested = true;
                _gotAppPathsWithServerSettings = Settings.GotClientSettings;
                // Priority is consumed here, so each deferred background request affects only one
                // refresh.
                _currentRefreshStartedWithUsableAppPaths = HasUsableAppPaths;
                AppPathsRefreshPriority priority = _nextAppPathsRefreshPriority;
                _nextAppPathsRefreshPriority = AppPathsRefreshPriority.Ordinary;

                // The reconciliation task awaits the refresh task, and both fields are set
                // together under the lock.
                Task<bool> refresh = RunFreshAppPathsRefreshAsync(priority);
                _currentAppPathsRefresh = refresh;
                _currentAppPathsReconciliation = RunFreshAppPathsReconciliationAsync(refresh);
            }
        }

        protected virtual async Task WaitForAppPaths(CancellationToken ct)
        {
            Task reconciliation;
            // The task is read under the lock; WaitAsync cancels only this wait, not the
            // reconciliation.
            lock (_appPathsRefreshSync)
            {
                reconciliation = _currentAppPathsReconciliation;
            }

            // Installed-app enrichment requires the complete active reconciliation.
            // Update-check row eligibility uses the narrower WaitForAppPathsRefresh boundary below.
            Logger.LogDebug("Waiting for AppPaths reconciliation to complete.");
            await reconciliation.WaitAsync(ct);
            Logger.LogDebug("AppPaths reconciliation completed.");
        }

        private async Task WaitForAppPathsRefresh(CancellationToken ct)
        {
            Task refresh;
            // Read under the lock like the reconciliation task; cancellation ends only the wait.
            lock (_appPathsRefreshSync)
            {
                refresh = _currentAppPathsRefresh;
            }

            // This boundary is deliberately narrower than WaitForAppPaths(): it waits for the
            // AppPaths response only, not for the reconciliation that follows it.
            Logger.LogDebug("Waiting for AppPaths refresh to complete.");
            await refresh.WaitAsync(ct);
            Logger.LogDebug("AppPaths refresh completed.");
        }

        /// <summary>
        /// Overridable step that writes AppPaths values onto a row, live or staged.
        /// </summary>
        protected virtual void ApplyAppPathsEnrichment(
            InstalledAppViewModel app,
            List<AppPath> appPaths,
            CancellationToken ct)
            => app.SetInstalledAppValues(appPaths, ct);

        /// <summary>
        /// Applies fresh AppPaths values to detached staging copies of the rows and records them as
        /// pending outcomes that are committed later by the update pipeline.
        /// </summary>
        protected virtual bool CollectFreshAppPathsUpdateCandidates(
            ICollection<InstalledAppViewModel> updateCandidates,
            CancellationToken ct)
        {
            // Nothing is collected after disposal or when the list is empty.
            if (_isDisposed || Apps.Count == 0)
                return false;

            AppPathCollection appPaths = Repository.AppPathsService.GetAppPathsList();
            bool changedVisibleRows = false;
            Stopwatch duration = Stopwatch.StartNew();
            // Iterates over a copy of the list, so the loop does not read the live collection
            // while it may change.
            foreach (InstalledAppViewModel row in Apps.ToList())
            {
                ct.ThrowIfCancellationRequested();
                // Busy rows are queued for idle re-enrichment instead of being staged now.
                if (IsCatalogMutationBusy(row))
                {
                    QueuePendingIdleReenrichment(row.AppKey);
                    continue;
                }
                // Rows whose baseline still matches become candidates without new enrichment.
                if (!NeedsAppPathsEnrichment(row, appPaths))
                {
                    updateCandidates.Add(row);
                    continue;
                }

                AppPathsUpdateInputSnapshot before = AppPathsUpdateInputSnapshot.Capture(row);
                UpdateCheckFingerprint? beforeUpdateFingerprint = CaptureUpdateCheckFingerprint(row);
                // Enrichment runs on a detached copy so the live row stays unchanged until the
                // staged outcome is committed.
                var staged = (InstalledAppViewModel)row.CreateDetachedStagingCopy();
                ApplyAppPathsEnrichment(staged, appPaths, ct);
                AppPathsUpdateInputSnapshot result = AppPathsUpdateInputSnapshot.Capture(staged);
                UpdateCheckFingerprint? resultUpdateFingerprint = CaptureUpdateCheckFingerprint(staged);

                // Keep metadata changes off the live object until the staged outcome is committed.
                _pendingAppPathsOutcomes[row.AppKey] = staged;
                // A queued discovery input is dropped because the new staged outcome supersedes
                // it.
                _pendingUpdateEnrichmentInputs.TryRemove(row.AppKey, out _);
                updateCandidates.Add(row);
                // A changed display version is treated as an observed local version change unless
                // the row consumes it as the result of its own install.
                if (!string.Equals(before.DisplayVersion, result.DisplayVersion, StringComparison.Ordinal) &&
                    !row.ConsumeInstallObservationChange(staged.ObserveInstall()))
                {
                    foreach (InstalledAppViewModel changed in MarkObservedLocalVersionChange([row]))
                        updateCandidates.Add(changed);
                }
                // Visible change means any difference in AppPaths inputs or in the update
                // fingerprint.
                if (before != result || beforeUpdateFingerprint != resultUpdateFingerprint)
                    changedVisibleRows = true;
            }
            duration.Stop();
            Logger.LogDebug("AppPaths row enrichment completed in {DurationMs} ms.", duration.Elapsed.TotalMilliseconds);
            return changedVisibleRows;
        }

        private static int GetAppPathsFingerprint(IEnumerable<AppPath> appPaths)
        {
            // HashCode is seeded randomly per process, so fingerprints compare only within one
            // run; the baselines that hold them are kept in memory.
            HashCode hash = new();
            // Entries and files are ordered case-insensitively, so list order does not change the
            // hash; arguments are hashed case-sensitively and the other text fields ignore case.
            foreach (AppPath path in appPaths.OrderBy(static path => path.AppFolder, StringComparer.OrdinalIgnoreCase))
            {
                hash.Add(path.AppFolder, StringComparer.OrdinalIgnoreCase);
                foreach (AppPathFile file in path.Files.Values.OrderBy(static item => item.FileName, StringComparer.OrdinalIgnoreCase))
                {
                    hash.Add(file.FileName, StringComparer.OrdinalIgnoreCase);
                    hash.Add(file.Arguments, StringComparer.Ordinal);
                    hash.Add(file.WorkingDirectory, StringComparer.OrdinalIgnoreCase);
                    hash.Add(file.ShortcutName, StringComparer.OrdinalIgnoreCase);
                    hash.Add(file.FileSize);
                    hash.Add(file.FileFullVersion);
                    hash.Add(file.FileDescription, StringComparer.OrdinalIgnoreCase);
                    hash.Add(file.ProductName, StringComparer.OrdinalIgnoreCase);
                    hash.Add(file.CompanyName, StringComparer.OrdinalIgnoreCase);
                    hash.Add(file.AppPathSource);
                }
            }

            return hash.ToHashCode();
        }

        private bool NeedsAppPathsEnrichment(
            InstalledAppViewModel app,
            IReadOnlyCollection<AppPath> appPaths)
        {
            // A row with no baseline always needs enrichment.
            AppPathsEnrichmentBaseline current = AppPathsEnrichmentBaseline.Capture(app, appPaths);
            return !_appPathsEnrichmentBaselines.TryGetValue(app.AppKey, out AppPathsEnrichmentBaseline? previous) ||
                previous != current;
        }

        private void RememberAppPathsEnrichment(
            InstalledAppViewModel app,
            IReadOnlyCollection<AppPath> appPaths)
            => _appPathsEnrichmentBaselines[app.AppKey] =
                AppPathsEnrichmentBaseline.Capture(app, appPaths);

        /// <summary>
        /// Limits the retry key to AppPaths entries that can influence this row: entries below its
        /// install location or, without a location, entries matching its name and version.
        /// </summary>
        private static int GetRelevantAppPathsFingerprint(
            InstalledAppViewModel app,
            IReadOnlyCollection<AppPath> appPaths)
        {
            // With an install location, only entries at or below it count; otherwise entries
            // matching the cleaned name, display version, publisher or registry company count.
            IEnumerable<AppPath> relevant;
            if (!string.IsNullOrWhiteSpace(app.InstallLocation))
            {
                relevant = appPaths.Where(
                    path => AppPathCandidateSelector.IsDescendantOrSelf(
                        app.InstallLocation!,
                        path.AppFolder ?? string.Empty));
            }
            else
            {
                string appName = app.AppName.CleanAppName();
                Version? displayVersion = app.DisplayVersion.ToVersion(true);
                relevant = appPaths.Where(
                    path => path.GetMatch(
                        appName,
                        displayVersion,
                        false,
                        app.Publisher,
                        app.RegCompany) is not null);
            }
            // With no relevant entries the fingerprint is that of an empty sequence, which stays
            // the same within the process.
            return GetAppPathsFingerprint(relevant);
        }

        /// <summary>
        /// Rows with a blank name have no fingerprint; two nulls compare equal, so such rows never
        /// report a fingerprint change.
        /// </summary>
        private static UpdateCheckFingerprint? CaptureUpdateCheckFingerprint(InstalledAppViewModel app)
            => string.IsNullOrWhiteSpace(app.AppName)
                ? null
                : UpdateCheckFingerprint.FromRequest(AppSoftwareRequestMapper.MapToAppSoftwareRequest(app, app.AppKey));

        #endregion

        #region GetInstalledApps

        /// <summary>
        /// Defines the foreground scan operation and its localized status keys.
        /// </summary>
        protected override ForegroundOperationDefinition CreateRefreshOperationDefinition()
            => CreateScanOperationDefinition("InstalledApps.Scan", "InstalledApps.Scanning", "InstalledApps.ScanCompletedFormat");

        public override async Task OnScanAppsAsync(CancellationToken ct)
        {
            // Scans run through the synchronizer's full sync, which reaches ApplyAsync and
            // RunFullScanAsync.
            ct.ThrowIfCancellationRequested();
            await _appListSynchronizer.FullSyncAsync(ct);
        }

        /// <summary>
        /// Runs an explicit installed-app synchronization without creating nested foreground operations.
        /// </summary>
        public Task ScanAppsBackgroundAsync(CancellationToken ct) => ScanAppsOnly(ct);

        /// <summary>
        /// Full sync without a cancellation token.
        /// </summary>
        public Task RequestReconcileAsync() => _appListSynchronizer.FullSyncAsync(CancellationToken.None);

        /// <summary>
        /// Lets callers hold synchronizer changes while they mutate rows.
        /// </summary>
        public override ValueTask<IAsyncDisposable> DeferChangesAsync(
            AppMutationReason reason,
            CancellationToken cancellationToken)
            => _appListSynchronizer.DeferChangesAsync(reason, cancellationToken);

        /// <summary>
        /// Internal scan logic: authoritative registry inventory. Never triggers background update
        /// checks; the caller decides.
        /// </summary>
        private async Task ScanAppsOnly(CancellationToken ct)
        {
            // Builds a complete new row list before replacing the table once.
            Logger.LogDebug("Scanning system for applications...");

            ct.ThrowIfCancellationRequested();
            // A payload usable at the start is captured first and used even if a refresh later
            // replaces it.
            AppPathCollection? cachedAppPaths = HasUsableAppPaths
                ? Repository.AppPathsService.GetAppPathsList()
                : null;

            // Prefer the service's last complete cached payload. If no loaded payload exists yet, await
            // its refresh only in this missing-cache case.
            await EnsureGotAppPaths(wait: true, force: false, ct);

            ct.ThrowIfCancellationRequested();
            // Only the AppPaths enrichment values are used as one captured payload.
            AppPathCollection appPaths = cachedAppPaths ?? Repository.AppPathsService.GetAppPathsList();
            // A null existing-row list makes the repository return every installed program.
            List<IInstalledApp> installedApps = Repository.GetInstalledPrograms(InstalledAppFilterOptions.New, null, ct);

            // Keep the current table populated while registry inventory is enumerated and replace
            // it once after the prepared snapshot is complete.
            List<InstalledAppViewModel> preparedApps = new(installedApps.Count);
            foreach (IInstalledApp installedApp in installedApps)
            {
                ct.ThrowIfCancellationRequested();
                // AddNewApp drops entries without a registry key.
                AddNewApp(preparedApps, new InstalledAppViewModel(this, installedApp));
            }

            // Rows whose registry source was absent are retained. A row that became present again
            // replaces the freshly prepared rows for the same registry key.
            List<InstalledAppViewModel> preparationStartRows = [.. Apps];
            // Each absent row is refreshed; if its key is present again, freshly prepared rows
            // with that key are removed and disposed so the existing row keeps its identity and
            // state. The existing row is added back either way.
            foreach (InstalledAppViewModel preliminaryRow in preparationStartRows.Where(row => !row.IsSourcePresent))
            {
                preliminaryRow.RefreshFromRegistryChange();
                if (preliminaryRow.IsSourcePresent && preliminaryRow.RegKeyString is { } reboundKey)
                {
                    foreach (InstalledAppViewModel duplicate in preparedApps
                                 .Where(app => app.RegKeyString.EqualsX(reboundKey)).ToList())
                    {
                        preparedApps.Remove(duplicate);
                        duplicate.Dispose();
                    }
                }

                preparedApps.Add(preliminaryRow);
            }

            try
            {
                // On failure every prepared row is disposed and the error rethrown.
                SetApps(preparedApps, Settings.AutoSortAppsByUpdates, false, AppsViewportDisposition.Preserve);
            }
            catch
            {
                foreach (InstalledAppViewModel preparedApp in preparedApps)
                    preparedApp.Dispose();
                throw;
            }

            // Old rows not carried into the new list are disposed.
            foreach (InstalledAppViewModel replacedRow in preparationStartRows.Where(row => !Apps.Contains(row)))
                replacedRow.Dispose();

            // Icons, AppPaths values and baselines are applied to the whole new list.
            await SetAllInstalledAppsValues(Apps, appPaths, ct);

            Logger.LogInformation("Scanning system for applications completed: {ApplicationCount}",
                Apps.Count);
        }

        private async Task RunFullScanAsync(CancellationToken ct)
        {
            // Tracks refresh state and restores selection afterwards by display name, picking the
            // first row with that name.
            IsViewRefreshed = false;
            string? selectedDisplayName = SelectedApp?.DisplayName;
            using (new StopClock("Scanning system for applications", null, false))
            {
                await ScanAppsOnly(ct);
            }

            if (!string.IsNullOrEmpty(selectedDisplayName))
            {
                SelectedApp = Apps.FirstOrDefault(x => x.DisplayName == selectedDisplayName);
            }

            IsViewRefreshed = true;
        }

        public async Task ReconcileChangedRegistryKeysAsync(
            IReadOnlyList<string> keys,
            CancellationToken cancellationToken)
        {
            List<InstalledAppViewModel> updateCandidates = [];
            // Public entry point for a list of changed keys; batches observed version changes and
            // refreshes update candidates.
            using var observedLocalVersionChanges = BeginObservedLocalVersionChangeBatch();
            ReconcileChangedRegistryKeys(keys, updateCandidates, cancellationToken);

            await RefreshTargetedUpdatesAsync(updateCandidates, cancellationToken: cancellationToken);
        }

        private InstalledAppsReconciliationSummary ReconcileChangedRegistryKeys(
            IReadOnlyList<string> keys,
            List<InstalledAppViewModel> updateCandidates,
            CancellationToken cancellationToken)
        {
            var summary = new InstalledAppsReconciliationSummary();

            foreach (string key in keys)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Only the first row matching a key is reconciled; keys with no row are skipped
                // and not counted.
                InstalledAppViewModel? app = Apps.FirstOrDefault(a => a.RegKeyString.EqualsX(key));
                if (app is null) continue;

                ObservedRegistryRowRefresh refresh = RefreshObservedRegistryRow(app);
                InstalledAppMembershipDisposition disposition = refresh.Disposition;
                summary.Record(disposition);
                if (disposition == InstalledAppMembershipDisposition.Removed)
                {
                    // An external uninstall is recorded as an observed version change before the
                    // row is removed.
                    if (!refresh.OwnInstallChange)
                        updateCandidates.AddRange(MarkObservedLocalVersionChange([app]));
                    RemoveApp(app, app.DisplayName ?? string.Empty, updateUi: false);
                    continue;
                }

                // A rebound row removes other rows with the same key.
                if (disposition == InstalledAppMembershipDisposition.Rebound)
                    RemoveDuplicateRegistryRows(app);

                if ((disposition == InstalledAppMembershipDisposition.Refreshed ||
                     disposition == InstalledAppMembershipDisposition.Rebound) &&
                    Apps.Contains(app))
                {
                    // An external version change marks the row; otherwise it is a candidate only
                    // once updates have been checked.
                    if (refresh.ObservedVersionChanged && !refresh.OwnInstallChange)
                        updateCandidates.AddRange(MarkObservedLocalVersionChange([app]));
                    else if (HasUpdatesBeenChecked)
                        updateCandidates.Add(app);
                }
            }

            return summary;
        }

        public async Task<bool> ReconcileSourceAbsentRowsAsync(CancellationToken cancellationToken)
        {
            List<InstalledAppViewModel> updateCandidates = [];
            using var observedLocalVersionChanges = BeginObservedLocalVersionChangeBatch();
            // Returns whether any absent rows were found, even if none changed.
            bool attempted = ReconcileSourceAbsentRows(updateCandidates, cancellationToken);
            await RefreshTargetedUpdatesAsync(updateCandidates, cancellationToken: cancellationToken);
            return attempted;
        }

        private bool ReconcileSourceAbsentRows(
            List<InstalledAppViewModel> updateCandidates,
            CancellationToken cancellationToken)
        {
            bool attempted = false;
            // Only absent rows are rechecked; a Removed disposition leaves the row in the list
            // here.
            foreach (InstalledAppViewModel row in Apps.Where(row => !row.IsSourcePresent).ToList())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Any absent row makes the result true, which makes ApplyAsync report applied
                // changes on every pass while such rows exist.
                attempted = true;
                ObservedRegistryRowRefresh refresh = RefreshObservedRegistryRow(row);
                InstalledAppMembershipDisposition disposition = refresh.Disposition;
                if (disposition == InstalledAppMembershipDisposition.Rebound)
                    RemoveDuplicateRegistryRows(row);

                if (disposition == InstalledAppMembershipDisposition.Refreshed ||
                    disposition == InstalledAppMembershipDisposition.Rebound)
                {
                    if (refresh.ObservedVersionChanged && !refresh.OwnInstallChange)
                        updateCandidates.AddRange(MarkObservedLocalVersionChange([row]));
                    else if (HasUpdatesBeenChecked)
                        updateCandidates.Add(row);
                }
            }

            return attempted;
        }

        private static ObservedRegistryRowRefresh RefreshObservedRegistryRow(InstalledAppViewModel app)
        {
            // Observations before and after the refresh show whether the installed version
            // changed.
            InstallObservation before = app.ObserveInstall();
            InstalledAppMembershipDisposition disposition = app.RefreshFromRegistryChange();
            InstallObservation after = app.ObserveInstall();
            bool observedVersionChanged = before.DiffersFrom(after);

            return new ObservedRegistryRowRefresh(
                disposition,
                observedVersionChanged,
                observedVersionChanged && app.ConsumeInstallObservationChange());
        }
        private void RemoveDuplicateRegistryRows(InstalledAppViewModel reboundApp)
        {
            // Rows without a key have no duplicates.
            if (string.IsNullOrWhiteSpace(reboundApp.RegKeyString))
                return;

            // Collected into an array before removal so the list is not changed while being
            // enumerated.
            InstalledAppViewModel[] duplicates = Apps
                .Where(app => !ReferenceEquals(app, reboundApp) &&
                              app.RegKeyString.EqualsX(reboundApp.RegKeyString))
                .ToArray();

            foreach (InstalledAppViewModel duplicate in duplicates)
            {
                RemoveApp(duplicate, duplicate.DisplayName ?? string.Empty, updateUi: false);
            }
        }

        /// <summary>
        /// Cache-backed startup: rows exist but no registry baseline has been committed yet.
        /// Revalidate the existing registry keys, then add new entries.
        /// </summary>
        private async Task<InstalledAppsReconciliationSummary> ReconcileWithoutBaselineAsync(
            List<InstalledAppViewModel> updateCandidates,
            CancellationToken ct)
        {
            // Keys are deduplicated case-insensitively and empty ones are skipped.
            var existingKeys = Apps
                .Select(app => app.RegKeyString)
                .OfType<string>()
                .Where(key => !string.IsNullOrEmpty(key))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            InstalledAppsReconciliationSummary summary =
                ReconcileChangedRegistryKeys(existingKeys, updateCandidates, ct);
            // New entries are added after existing keys are validated.
            summary.RecordAdded(await AddNewInstalledAppsAsync(updateCandidates, ct));
            return summary;
        }

        /// <summary>
        /// Reads the registry, adds entries that don't already exist as rows,
        /// and enriches the new rows with AppPaths data.
        /// </summary>
        private async Task<int> AddNewInstalledAppsAsync(List<InstalledAppViewModel> updateCandidates, CancellationToken ct)
        {
            Logger.LogDebug("Getting installed apps changes...");
            // Passing the current rows asks the repository only for entries not already listed.
            List<IInstalledApp> missingApps = Repository.GetInstalledPrograms(InstalledAppFilterOptions.New, Apps, ct);

            if (missingApps.Count == 0)
            {
                Logger.LogDebug("No new installed apps");
                return 0;
            }

            Logger.LogDebug("Installed apps changes: {MissingAppCount}", missingApps.Count);

            List<InstalledAppViewModel> newApps = new(missingApps.Count);
            foreach (IInstalledApp app in missingApps)
            {
                ct.ThrowIfCancellationRequested();
                AddNewApp(newApps, new InstalledAppViewModel(this, app));
            }

            // New rows are enriched before they join the list, so they appear with values.
            await SetAllInstalledAppsValues(newApps, Repository.AppPathsService.GetAppPathsList(), ct);
            ct.ThrowIfCancellationRequested();

            // Recheck after the await: rows whose key has appeared in the list meanwhile are
            // rejected; rows with no key string are always added.
            HashSet<string> present = new(
                Apps.Where(a => !string.IsNullOrEmpty(a.RegKeyString)).Select(a => a.RegKeyString!),
                StringComparer.OrdinalIgnoreCase);
            List<InstalledAppViewModel> toAdd = newApps
                .Where(a => string.IsNullOrEmpty(a.RegKeyString) || !present.Contains(a.RegKeyString!))
                .ToList();
            if (toAdd.Count > 0)
            {
                Apps.AddRange(toAdd);
                foreach (InstalledAppViewModel app in toAdd)
                {
                    // A newly added installation joins the background batch of this same reconciliation.
                    updateCandidates.AddRange(MarkObservedLocalVersionChange([app]));
                }
            }
            // Rejected rows are disposed.
            foreach (InstalledAppViewModel rejected in newApps.Except(toAdd)) rejected.Dispose();
            Logger.LogDebug("Getting installed apps changes completed");
            return toAdd.Count;
        }

        protected virtual Task SetAllInstalledAppsValues(
            IReadOnlyList<InstalledAppViewModel> appList,
            List<AppPath> appPaths,
            CancellationToken ct)
        {
            Logger.LogDebug("Getting application values...");
            // Runs in three passes: icons, AppPaths values, then baselines.
            using (StopClock sc = new("Getting application values...", null, false))
            {
                foreach (var app in appList)
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        SetInstalledAppIcon(app);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation stops the whole operation; other icon failures are logged
                        // in foreground operations or reported otherwise, and the loop continues.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        if (CurrentForegroundOperation is not null)
                        {
                            OccurrenceLogger.TryLogOccurrence(
                                Logger,
                                FailureOccurrence.For(ex),
                                LogLevel.Error,
                                QuickInstallerEventIds.UnexpectedProductFailure,
                                ex,
                                "Loading an installed-application icon failed. Application={Application}.",
                                app.AppDisplayName);
                            continue;
                        }

                        ReportBackgroundFailure(
                            ex,
                            "installed-application icon enrichment",
                            FailureOwnership.ExternalDependency,
                            FailureExpectation.ExpectedExternalOutcome,
                            ct);
                    }
                }

                foreach (var app in appList)
                {
                    try
                    {
                        app.SetInstalledAppValues(appPaths, ct);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // A value failure marks only that row with an error.
                        AppRowReporting.SetError(app, ex);
                    }
                }

                foreach (InstalledAppViewModel app in appList)
                {
                    // Baselines are recorded even for rows whose values failed.
                    RememberAppPathsEnrichment(app, appPaths);
                }

                Logger.LogDebug("{Message}", sc.TotalDurationElapsed);
            }
            Logger.LogDebug("Getting application values completed");
            // Remembered state is attached to every listed row, not only to this batch.
            AttachRememberedState(Apps);

            // Directory sizes can be expensive and are not needed by the updater path,
            // so they are computed in the background without blocking the caller.
            if (Settings.GetDirSizes)
            {
                // Fire-and-forget; the method returns a completed task.
                GetDirSizesAsync(appList, ct);
            }

            return Task.CompletedTask;
        }

        protected virtual void SetInstalledAppIcon(InstalledAppViewModel app)
        {
            // Sets icon values first, then loads the icon.
            InstalledAppPropertiesExtension.SetAppIconValues(app);
            app.SetAppIcon(false);

        }

        public void GetDirSizesAsync(IReadOnlyList<InstalledAppViewModel>? appList = null,
            CancellationToken ct = default)
        {
            // Runs on the thread pool; a null list means the whole current list.
            _ = Task.Run(async () =>
            {
                try
                {
                    using StopClock sc = new("Getting directory sizes...", Logger);
                    appList ??= Apps;
                    List<InstalledAppViewModel> appsWithLocation = appList
                        .Where(x => !string.IsNullOrEmpty(x.InstallLocation))
                        .ToList();

                    // Rows already showing the queued text are skipped, others get it set or
                    // appended. Example: "12 MB" becomes "12 MB" followed by the queued text.
                    string queueText = Loc.Get("Status.Queued");
                    foreach (InstalledAppViewModel app in appsWithLocation
                                 .Where(x => x.AppSizeText.IndexOfX(queueText, 0) == -1))
                    {
                        if (string.IsNullOrEmpty(app.AppSizeText))
                        {
                            app.AppSizeText = queueText;
                        }
                        else
                        {
                            app.AppSizeText += $" {queueText}";
                        }
                    }

                    foreach (InstalledAppViewModel app in appsWithLocation)
                    {
                        ct.ThrowIfCancellationRequested();
                        // Starts the size calculation for each row in turn.
                        app.GetDirSizeAsync(ct);
                    }

                    sc.Dispose();
                }
                catch (OperationCanceledException)
                {
                    Logger.LogDebug("Getting directory sizes cancelled");
                }
                catch (Exception ex)
                {
                    using var ownership = BeginBackgroundFailureScope(FailureClassification.UnexpectedProductFailure);
                    OccurrenceLogger.TryLogOccurrence(Logger, FailureOccurrence.For(ex), LogLevel.Error,
                        QuickInstallerEventIds.BackgroundReconciliation, ex,
                        "Calculating installed-application directory sizes failed.");
                }
            }, ct);
        }

        #endregion

        public override DateTime? LastUpdateCheck
        {
            get => _lastUpdateCheck;
            set
            {
                SetProperty(ref _lastUpdateCheck, value);
                // Also saved to settings.
                Settings.LastInstalledAppsUpdateCheck = _lastUpdateCheck;
                OnPropertyChanged(nameof(LastUpdateCheckText));
            }
        }

        #region CheckUpdates

        protected override void AddNewUpdates(List<InstalledAppViewModel> appsList)
        {
            // Rows without an executable lose their update baseline.
            foreach (InstalledAppViewModel app in appsList.Where(static app => string.IsNullOrEmpty(app.SoftwareInstaller?.ExecPath)))
            {
                _updateEnrichmentBaselines.TryRemove(app.AppKey, out _);
            }
            List<InstalledAppViewModel> syncedApps = appsList
                .Where(x => !string.IsNullOrEmpty(x.SoftwareInstaller?.ExecPath))
                .ToList();

            foreach (var app in syncedApps)
            {
                try
                {
                    SWInstaller? sw = app.SoftwareInstaller;

                    // Rows without a location are skipped; response-derived enrichment handles
                    // them.
                    if (string.IsNullOrEmpty(app.InstallLocation))
                        continue;

                    if (!NeedsUpdateEnrichment(app))
                        continue;

                    // base method because it resets update properties and executable
                    app.SetNewExecutable(app.InstallLocation, sw!.ExecPath!);
                    app.SetAppUpdateStatus();
                    RememberUpdateEnrichment(app);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    // Failures are wrapped with the row's display name and rethrown.
                    throw new CoreException("Error adding new update for: " + app.DisplayName, ex);
                }
            }
        }

        protected override Task CompleteAppliedUpdateEnrichmentAsync(
            List<InstalledAppViewModel> appsList,
            CancellationToken ct)
        {
            // Only honours cancellation.
            ct.ThrowIfCancellationRequested();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Visible commits queue the same response enrichment as low-priority commits.
        /// </summary>
        protected override void QueuePostVisibleUpdateMaintenance(IReadOnlyList<InstalledAppViewModel> apps)
            => QueueResponseEnrichment(apps);

        /// <summary>
        /// Queues rows whose executable paths still need response-derived discovery and starts one
        /// background worker to resolve them off the UI thread.
        /// </summary>
        private void QueueResponseEnrichment(IEnumerable<InstalledAppViewModel> apps)
        {
            // If a worker is running, keys only join the set; the running worker drains them or
            // its finally starts another.
            lock (_responseEnrichmentSync)
            {
                foreach (InstalledAppViewModel app in apps.Where(NeedsResponseDerivedEnrichment))
                    _pendingResponseEnrichment.Add(app.AppKey);

                if (_pendingResponseEnrichment.Count == 0 || !_currentResponseEnrichment.IsCompleted)
                    return;

                _currentResponseEnrichment = Task.Run(RunResponseEnrichmentQueueAsync);
            }
        }

        private bool NeedsResponseDerivedEnrichment(InstalledAppViewModel app)
        {
            // No executable or unchanged inputs means no discovery.
            if (string.IsNullOrEmpty(app.SoftwareInstaller?.ExecPath) || !NeedsUpdateEnrichment(app))
                return false;
            if (string.IsNullOrEmpty(app.InstallLocation))
                return true;

            // Example: location "C:\Apps\Tool" and executable "bin\tool.exe" give
            // "C:\Apps\Tool\bin\tool.exe"; discovery is needed only when the association is not
            // Trusted and that file is missing.
            string location = Path.GetFullPath(Path.Combine(app.InstallLocation!, app.SoftwareInstaller.ExecPath!));
            return app.ExecutableAssociationConfidence != ExecutableAssociationConfidence.Trusted &&
                   !location.FileExists(false);
        }

        private async Task RunResponseEnrichmentQueueAsync()
        {
            try
            {
                // Drains the set in batches until it is empty or cancelled.
                while (!_appPathsLifetimeCancellation.IsCancellationRequested)
                {
                    List<Guid> identities;
                    lock (_responseEnrichmentSync)
                    {
                        if (_pendingResponseEnrichment.Count == 0)
                            break;
                        identities = [.. _pendingResponseEnrichment];
                        _pendingResponseEnrichment.Clear();
                    }

                    Dictionary<InstalledAppViewModel, InstalledAppViewModel> stages;
                    // The gate keeps staging and resolving to one batch at a time.
                    await _updateEnrichmentGate.WaitAsync(_appPathsLifetimeCancellation.Token);
                    try
                    {
                        // Busy or unlisted rows are queued for idle re-enrichment.
                        List<InstalledAppViewModel> liveRows = Apps
                            .Where(app => identities.Contains(app.AppKey) && !IsCatalogMutationBusy(app))
                            .ToList();
                        foreach (Guid busyIdentity in identities.Except(liveRows.Select(static app => app.AppKey)))
                        {
                            // Rows that are busy or no longer listed are retried through idle re-enrichment.
                            QueuePendingIdleReenrichment(busyIdentity);
                        }
                        // Each qualifying row gets a staged copy; discovery writes into those
                        // copies, keyed by copy.
                        stages = liveRows
                            .Where(NeedsResponseDerivedEnrichment)
                            .ToDictionary(app => app, app => (InstalledAppViewModel)app.CreateDetachedStagingCopy());
                        Dictionary<InstalledAppViewModel, string> findInstallLocations = stages.ToDictionary(
                            pair => pair.Value,
                            pair => pair.Value.SoftwareInstaller!.ExecPath!);

                        // continue still releases the gate through finally.
                        if (findInstallLocations.Count == 0)
                            continue;

                        await ResolveMissingInstallLocationsAsync(
                            findInstallLocations,
                            _appPathsLifetimeCancellation.Token);
                        foreach ((InstalledAppViewModel original, InstalledAppViewModel staged) in stages)
                        {
                            _appPathsLifetimeCancellation.Token.ThrowIfCancellationRequested();
                            // Results become pending outcomes, not live values.
                            _pendingUpdateEnrichmentInputs[original.AppKey] =
                                UpdateEnrichmentInput.Capture(staged);
                            _pendingAppPathsOutcomes[original.AppKey] = staged;
                        }
                    }
                    finally
                    {
                        _updateEnrichmentGate.Release();
                    }
                    // Limit the follow-up refresh to the enriched rows.
                    await RefreshTargetedUpdatesAsync(
                        stages.Keys,
                        UpdateRefreshReason.AfterEnrichment,
                        _appPathsLifetimeCancellation.Token);
                }
            }
            catch (OperationCanceledException)
                when (_appPathsLifetimeCancellation.IsCancellationRequested)
            {
                Logger.LogDebug("Response-derived update enrichment was cancelled internally.");
            }
            catch (Exception ex)
            {
                BackgroundFailureBoundaryPolicy provenance =
                    BackgroundFailureProvenance.ForProductPhase(ex);
                ReportBackgroundFailure(
                    ex,
                    "response-derived update enrichment",
                    provenance.Ownership,
                    provenance.Expectation,
                    _appPathsLifetimeCancellation.Token);
            }
            finally
            {
                lock (_responseEnrichmentSync)
                {
                    // Items queued while this worker was finishing start a new worker.
                    if (_pendingResponseEnrichment.Count > 0 && !_appPathsLifetimeCancellation.IsCancellationRequested)
                    {
                        _currentResponseEnrichment = Task.Run(RunResponseEnrichmentQueueAsync);
                    }
                }
            }
        }

        protected virtual async Task ResolveMissingInstallLocationsAsync(
            Dictionary<InstalledAppViewModel, string> findInstallLocations,
            CancellationToken ct)
        {
            Stopwatch discoveryDuration = Stopwatch.StartNew();
            Logger.LogDebug(
                "Program Files executable/install-location discovery started for {CandidateCount} apps.",
                findInstallLocations.Count);
            // Writes the discovered locations into the staged copies.
            await AppViewModelExtensions.ApplySoftwareInstallValuesAsync(findInstallLocations, true, ct);
            discoveryDuration.Stop();

            // Counts copies with a non-blank location after discovery.
            int resolvedCount = findInstallLocations.Keys.Count(a => !string.IsNullOrWhiteSpace(a.InstallLocation));
            Logger.LogDebug(
                "Program Files executable/install-location discovery completed for {CandidateCount} apps in {DurationMs} ms. Resolved={ResolvedCount}; Unresolved={UnresolvedCount}.",
                findInstallLocations.Count,
                discoveryDuration.Elapsed.TotalMilliseconds,
                resolvedCount,
                findInstallLocations.Count - resolvedCount);
        }

        private void ReportBackgroundFailure(
            Exception exception,
            string context,
            FailureOwnership ownership,
            FailureExpectation expectation,
            CancellationToken owningToken)
        {
            // The policy chooses the log level, the scope and whether to report.
            BackgroundExceptionReportDecision decision = BackgroundExceptionReportPolicy.Decide(
                exception,
                context,
                CancellationOrigin.Internal,
                ownership,
                expectation,
                owningToken);
            using (decision.LogScope is { } diagnostics ? Logger.BeginScope(diagnostics) : null)
            {
                OccurrenceLogger.TryLogOccurrence(
                    Logger,
                    decision.Occurrence,
                    decision.Failure.LocalLogLevel,
                    QuickInstallerEventIds.BackgroundReconciliation,
                    exception,
                    "Background reconciliation failed. Context={Context}; FailureClassification={FailureClassification}.",
                    context,
                    decision.Failure.Classification);
            }

            // Only failures chosen for reporting go to the main view.
            if (decision.Report is { } report)
                ReportBackgroundException(report);
        }

        /// <summary>
        /// Hands a reportable background failure to the main view, which queues its diagnostic.
        /// </summary>
        private void ReportBackgroundException(FailureContext report)
            => Messenger.Send(new FENDANIA.App.UI.Messaging.MainViewMessage(this, FENDANIA.App.UI.Messaging.MainViewMessageIds.ReportBackgroundException, report));

        /// <summary>
        /// Adds the classification to the log scope.
        /// </summary>
        private IDisposable BeginBackgroundFailureScope(FailureClassification classification)
            => Logger.BeginScope(new Dictionary<string, object> { ["FailureClassification"] = classification })!;

        private bool NeedsUpdateEnrichment(InstalledAppViewModel app)
        {
            UpdateEnrichmentInput current = UpdateEnrichmentInput.Capture(app);
            // A pending discovery with the same paths means no new one.
            if (_pendingUpdateEnrichmentInputs.TryGetValue(app.AppKey, out UpdateEnrichmentInput? planned))
            {
                // A pending discovery with the same inputs is already on its way; do not start another.
                if (planned.HasSameDiscoveryInputs(current))
                    return false;
            }

            // Otherwise compares the full record with the baseline.
            return !_updateEnrichmentBaselines.TryGetValue(app.AppKey, out UpdateEnrichmentInput? previous) ||
                   previous != current;
        }

        private void RememberUpdateEnrichment(InstalledAppViewModel app)
        {
            // Only live rows are a cache baseline.
            if (app.IsDetachedStagingCopy)
                return;

            _updateEnrichmentBaselines[app.AppKey] = UpdateEnrichmentInput.Capture(app);
        }

        #endregion

        #region Install, Uninstall

        /// <summary>
        /// Runs install/update for an installed app row. Used by the Installed apps tab's per-row
        /// actions (Update, Repair/Modify, etc.).
        /// </summary>
        protected override async Task<bool> InstallAsync(InstalledAppViewModel app, bool silent,
            CancellationToken ct)
        {
            // Holds synchronizer changes for the whole install.
            await using var deferral = await _appListSynchronizer.DeferChangesAsync(
                AppMutationReason.RowMutation,
                ct);

            app.RecordOperationIntent(InstalledAppOperationIntent.InstallOrUpdate);
            // Created before the try, so missing metadata throws before monitoring is disabled.
            SWInstallOptions swInstallOptions = CreateUpdateInstallOptions(app, silent);

            try
            {
                app.IsMonitoringEnabled = false;

                if (Settings.IsDevMode && Settings.RunAsAdmin)
                {
                    string registryBackupFileName =
                        $"{WinPathHelper.UserTemp}\\{AppStartupInfo.ProductName}\\Backup\\{FormatHelper.FormatToFileTimeStamp(DateTime.Now)}_Install_{app.DisplayName}_{app.DisplayVersion}.reg";

                    // In dev mode with admin rights, the registry key is exported first.
                    RegistryHelper.ExportKey(app.RegKeyString!, registryBackupFileName, true);
                }

                return await _applyService.InstallAsync(app, app.ProcessControlExecutable, swInstallOptions, ct);
            }
            finally
            {
                // Monitoring is restored whatever the outcome.
                app.IsMonitoringEnabled = true;
            }
        }

        protected override Task<AppPackageApplyPreparation> PrepareUpdateInstallAsync(InstalledAppViewModel app, bool silent, Guid foregroundOperationId, CancellationToken ct)
        {
            SWInstallOptions options = CreateUpdateInstallOptions(app, silent);
            return _applyService.PrepareInstallAsync(app, app.ProcessControlExecutable, options, foregroundOperationId, ct);
        }

        protected override async Task<AppPackageApplyResult> ApplyPreparedUpdateInstallAsync(InstalledAppViewModel app, AppPackageApplyPreparation preparation, AdministratorAccessResolution administratorAccess, CancellationToken ct)
        {
            // Tracks preparation ownership and monitoring state.
            bool handedToApplyService = false;
            bool monitoringDisabled = false;
            try
            {
                await using var deferral = await _appListSynchronizer.DeferChangesAsync(
                    AppMutationReason.RowMutation,
                    ct);

                app.RecordOperationIntent(InstalledAppOperationIntent.InstallOrUpdate);
                app.IsMonitoringEnabled = false;
                monitoringDisabled = true;
                if (Settings.IsDevMode && Settings.RunAsAdmin)
                {
                    string registryBackupFileName = $"{WinPathHelper.UserTemp}\\{AppStartupInfo.ProductName}\\Backup\\{FormatHelper.FormatToFileTimeStamp(DateTime.Now)}_Install_{app.DisplayName}_{app.DisplayVersion}.reg";
                    RegistryHelper.ExportKey(app.RegKeyString!, registryBackupFileName, true);
                }
                handedToApplyService = true;
                return await _applyService.ApplyPreparedAsync(preparation, administratorAccess, ct);
            }
            finally
            {
                // The preparation is disposed unless handed over.
                if (!handedToApplyService)
                    preparation.Dispose();
                if (monitoringDisabled)
                    app.IsMonitoringEnabled = true;
            }
        }

        private SWInstallOptions CreateUpdateInstallOptions(InstalledAppViewModel app, bool silent)
        {
            SWInstaller sw = app.SoftwareInstaller
                ?? throw new InvalidOperationException("Installer metadata is unavailable.");
            var forceUninstall = sw.InstallOptions.ForceUninstall;
            // Example: installed 3.x and offered 4.x forces uninstall.
            if (sw.InstallOptions.UninstallMajorVersion && app.DisplayVersionFull.Major != sw.AppVersionFull.Major)
                forceUninstall = true;
            string downloadFileName = sw.GetDownloadFileName(Settings.DownloadLocation);
            return new SWInstallOptions(downloadFileName, silent, app.IsWindowsInstaller, true, app.ProcessControlExecutable,
                forceUninstall, Settings, app.IsMsix);
        }

        protected override async Task<AppRemovalResult> UninstallAppAsync(
            InstalledAppViewModel app,
            UninstallMode uninstallMode,
            string optionId,
            AppOperationSession operation,
            AdministratorAccessResolution administratorAccess,
            bool isBatch,
            CancellationToken cancellationToken)
        {
            // Silent only for the automatic mode when supported.
            bool silent = ShouldUseSilentUninstall(optionId, app.CanUninstallSilent);
            bool completed = await app.UninstallAppAsync(
                uninstallMode,
                silent,
                operation,
                administratorAccess,
                isBatch,
                cancellationToken);
            // Completed, Cancelled, or failed or unverified.
            return completed
                ? AppRemovalResult.Completed
                : app.SWStatus.OperationState == AppOperationState.Cancelled
                    ? AppRemovalResult.Cancelled
                    : AppRemovalResult.FailedOrUnverified;
        }

        protected override Task<AdministratorAccessResolution> ResolveUpdateAdministratorAccessAsync(
            CancellationToken cancellationToken)
            => _applyService.ResolveAdministratorAccessAsync(Settings, cancellationToken);

        protected override Task ReleaseUpdateAdministratorBatchAsync()
            => _applyService.ReleaseAdministratorBatchAsync();

        protected override Task<PrivilegedExecutionResult> CreateUpdateSystemRestorePointAsync(
            AdministratorAccessResolution access,
            CancellationToken cancellationToken)
            => _applyService.CreateSystemRestorePointAsync(access, cancellationToken);

        protected override bool RequiresAdministratorRemoval(InstalledAppViewModel app)
            => !app.IsMsix && !app.IsCurrentUser && (app.SoftwareInstaller?.InstallOptions.RunAsCurrentUser != true);

        protected override Task<AdministratorAccessResolution> ResolveRemovalAdministratorAccessAsync(
            CancellationToken cancellationToken)
            => _applyService.ResolveAdministratorAccessAsync(Settings, cancellationToken);

        protected override Task ReleaseRemovalAdministratorBatchAsync()
            => _applyService.ReleaseAdministratorBatchAsync();

        internal static bool ShouldUseSilentUninstall(string optionId, bool canUninstallSilent)
            => optionId == "automatic" && canUninstallSilent;

        internal Task<bool> RequestUninstallAppAsync(InstalledAppViewModel app)
            => UninstallAppsListAsync([app]);

        protected override bool IsRemovalAvailable(InstalledAppViewModel app)
            => app.CanUninstall && !app.IsBusy;

        protected override bool SupportsAutomaticRemoval(InstalledAppViewModel app)
            => app.CanUninstallSilent;

        protected override OperationBatchReviewRequest CreateRemovalReviewRequest(
            IReadOnlyList<OperationBatchReviewItemSnapshot> items,
            Func<OperationBatchReviewItemSnapshot, bool> availabilityValidator)
        {
            var options = new[]
            {
                new OperationBatchReviewOption(
                    "interactive",
                    Loc.Get("OperationBatch.Installed.Interactive"),
                    Loc.Get("OperationBatch.Installed.InteractiveExplanation"),
                    "operation-batch.mode.interactive"),
                new OperationBatchReviewOption(
                    "automatic",
                    Loc.Get("OperationBatch.Installed.Automatic"),
                    Loc.Get("OperationBatch.Installed.AutomaticExplanation"),
                    "operation-batch.mode.automatic")
            };
            // Default mode follows the silent-uninstall setting.
            string defaultMode = Settings.UninstallSilent ? "automatic" : "interactive";

            Func<int, int, string> summaryFormatter =
                (selected, total) => Loc.Get("OperationBatch.SelectedSummary", selected, total);
            Func<int, string> primaryFormatter = selected => selected switch
            {
                0 => Loc.Get("OperationBatch.SelectApps"),
                1 => Loc.Get("OperationBatch.Installed.PrimarySingle"),
                _ => Loc.Get("OperationBatch.Installed.PrimaryMultiple", selected)
            };
            Func<IReadOnlyList<OperationBatchReviewItemSnapshot>, string, string> contextualWarningFormatter =
                (included, optionId) =>
                {
                    // Warns only in automatic mode, counting items without automatic support.
                    if (optionId != "automatic")
                        return string.Empty;

                    int fallbackCount = included.Count(item => !item.SupportsAutomatic);
                    return fallbackCount switch
                    {
                        0 => string.Empty,
                        1 => Loc.Get("OperationBatch.Installed.FallbackWarningSingle"),
                        _ => Loc.Get("OperationBatch.Installed.FallbackWarningMultiple", fallbackCount)
                    };
                };

            bool showIcons = Settings.ShowAppIcons;
            var unavailableMessage = Loc.Get("OperationBatch.Unavailable");
            // Maintenance actions and the no-remove note only for one item.
            IReadOnlyList<OperationBatchReviewAction>? actions =
                items.Count == 1 && items[0].Source is InstalledAppViewModel installed
                    ? installed.CreateMaintenanceActions()
                    : null;
            string? detailNote = items.Count == 1 && items[0].Source is InstalledAppViewModel target &&
                target.NoRemove is 1
                    ? Loc.Get("InstalledApps.Maintenance.NoRemove")
                    : null;
            return new OperationBatchReviewRequest(
                items,
                Loc.Get("OperationBatch.Installed.Title"),
                Loc.Get("OperationBatch.Installed.ModeTitle"),
                options,
                defaultMode,
                summaryFormatter,
                primaryFormatter,
                availabilityValidator,
                contextualWarningFormatter,
                showIcons,
                unavailableMessage,
                actions,
                detailNote,
                Loc.Get("InstalledApps.Maintenance.Advanced"));
        }

        protected override Task<bool> RunReviewActionAsync(
            InstalledAppViewModel app,
            string actionId)
            => RequestMaintenanceActionAsync(app, actionId);

        internal async Task<bool> RequestMaintenanceActionAsync(
            InstalledAppViewModel app,
            string actionId)
        {
            // Refused while busy.
            if (IsBusy || app.IsBusy) return false;
            string active = actionId switch
            {
                "modify" => Loc.Get("Status.Modifying"),
                "repair" => Loc.Get("Status.Repairing"),
                _ => Loc.Get("Status.Terminating")
            };
            // The settings action runs directly.
            if (actionId == "settings")
                return await app.ExecuteMaintenanceActionAsync(actionId, CancellationToken.None);
            bool completed = false;
            // Other actions run as one foreground operation, recording completion.
            await RunForegroundOperationAsync(new ForegroundOperationDefinition(
                "InstalledApps.Maintenance",
                ForegroundOperationIntent.Maintenance,
                active,
                Loc.Get("Status.MaintenanceCompleted"),
                Loc.Get("Status.Cancelled"),
                Loc.Get("Status.MaintenanceNotCompleted"),
                FailureExpectation.UnexpectedProductFailure,
                itemIds: [app.AppKey.ToString()],
                terminalStatusFactory: _ => app.SWStatus.StatusText),
                async (session, ct) =>
                {
                    completed = await app.ExecuteMaintenanceActionAsync(actionId, ct);
                    if (completed) session.RecordItemCompleted(app.AppKey.ToString());
                    else session.RecordItemNotCompleted(app.AppKey.ToString());
                });
            return completed;
        }

        #endregion
    }
}
