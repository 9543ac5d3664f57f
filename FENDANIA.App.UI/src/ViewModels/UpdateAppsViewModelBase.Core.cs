using System.Collections;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using ZalnoRia.Core;
using ZalnoRia.Core.Common.Json;
using ZalnoRia.Core.WPF;
using ZalnoRia.Core.WPF.Helpers;
using ZalnoRia.Core.WPF.Localization;
using ZalnoRia.InstalledApps.Models;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using FENDANIA.App.Models;
using FENDANIA.App.UI.Operations;
using FENDANIA.App.UI.Presentation;
using FENDANIA.App.UI.Services;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1;
using FENDANIA.PrivilegedOperations;
using ZalnoRia.InstalledApps;

namespace FENDANIA.App.UI.ViewModels;

/// <summary>
/// Core of the local (installed and portable) apps screens: construction, the members the pages
/// override, counts and badges, commands, the local list cache and filtering.
/// </summary>
public abstract partial class UpdateAppsViewModelBase<TItem> : SWAppsViewModelBase<TItem>, IUpdateAppsViewModelBase<TItem>, ILocalAppRowHost, IAutomaticUpdateRunTarget, IUpdateAppsNameOrderViewModel
    where TItem : class, IUpdateSWInstallerViewModel, IAppRowViewModel
{
    private readonly object _appsSyncObject = new();
    private List<TItem> _appsWithUpdates = new(0);
    private AppsFilterType _selectedAppsFilter;
    private bool _hasUpdatesBeenChecked;
    private bool _isCheckingUpdates;
    private bool _isUninstalling;

    protected UpdateAppsViewModelBase(
        ILogger logger,
        SettingsModel settings,
        IAppPackageFetchService fetchService,
        IAppUpdatesService appUpdatesService,
        SWInstallsCacheService swInstallsCache,
        IForegroundOperationRunner foregroundOperationRunner,
        IStatusPresenter? statusPresenter = null)
        : base(fetchService, logger, settings, swInstallsCache, foregroundOperationRunner, statusPresenter)
    {
        AppUpdatesService = appUpdatesService;
    }

    /// <summary>
    /// For designers only: no services, nothing can run.
    /// </summary>
    protected UpdateAppsViewModelBase()
    {
        AppUpdatesService = null!;
    }

    protected IAppUpdatesService AppUpdatesService { get; }

    /// <summary>
    /// Cached lists older than this are not loaded.
    /// </summary>
    protected TimeSpan CacheLifeTime { get; } = TimeSpan.FromDays(1);

    #region Members the pages provide

    public abstract bool HideRelatedApps { get; }

    public abstract bool IsMonitoringEnabled { get; set; }

    public abstract bool UseLocalCache { get; }

    public abstract string CachedAppsFilePath { get; }

    public abstract DateTime? LastUpdateCheck { get; set; }

    protected abstract void OnGotLocalApps();

    public abstract Task OnScanAppsAsync(CancellationToken ct);

    public abstract ValueTask<IAsyncDisposable> DeferChangesAsync(AppMutationReason reason, CancellationToken cancellationToken);

    protected abstract void AddNewApp(IList appModels, TItem appModel);

    /// <summary>
    /// After an update check, formats the updates found for the given rows.
    /// </summary>
    protected abstract void AddNewUpdates(List<TItem> appsList);

    protected abstract Task<AppPackageApplyPreparation> PrepareUpdateInstallAsync(TItem app, bool silent, Guid foregroundOperationId, CancellationToken ct);

    protected abstract Task<AppPackageApplyResult> ApplyPreparedUpdateInstallAsync(TItem app, AppPackageApplyPreparation preparation, AdministratorAccessResolution administratorAccess, CancellationToken ct);

    protected abstract Task<AppRemovalResult> UninstallAppAsync(
        TItem app,
        UninstallMode uninstallMode,
        string optionId,
        AppOperationSession operation,
        AdministratorAccessResolution administratorAccess,
        bool isBatch,
        CancellationToken cancellationToken);

    protected virtual bool RequiresAdministratorRemoval(TItem app) => true;

    protected virtual Task<AdministratorAccessResolution> ResolveUpdateAdministratorAccessAsync(CancellationToken cancellationToken)
        => Task.FromResult(AdministratorAccessResolution.NotRequired);

    protected virtual Task ReleaseUpdateAdministratorBatchAsync() => Task.CompletedTask;

    protected virtual Task<AdministratorAccessResolution> ResolveRemovalAdministratorAccessAsync(CancellationToken cancellationToken)
        => Task.FromResult(AdministratorAccessResolution.NotRequired);

    protected virtual Task ReleaseRemovalAdministratorBatchAsync() => Task.CompletedTask;

    protected virtual Task<PrivilegedExecutionResult> CreateUpdateSystemRestorePointAsync(AdministratorAccessResolution access, CancellationToken cancellationToken)
        => throw new NotSupportedException("This list does not create system restore points.");

    protected virtual bool IsRemovalAvailable(TItem app) => app.CanUninstall;

    protected virtual bool SupportsAutomaticRemoval(TItem app) => false;

    /// <summary>
    /// The delete review of portable lists (recycle bin or permanent); installed lists override it.
    /// </summary>
    protected virtual OperationBatchReviewRequest CreateRemovalReviewRequest(
        IReadOnlyList<OperationBatchReviewItemSnapshot> items,
        Func<OperationBatchReviewItemSnapshot, bool> availabilityValidator)
        => new(
            items,
            Loc.Get("OperationBatch.Portable.Title"),
            Loc.Get("OperationBatch.Portable.ModeTitle"),
            [
                new(OperationBatchReviewOptionIds.RecycleBin, Loc.Get("OperationBatch.Portable.RecycleBin"),
                    Loc.Get("OperationBatch.Portable.RecycleBinExplanation"), "operation-batch.mode.recycle-bin"),
                new(OperationBatchReviewOptionIds.Permanent, Loc.Get("OperationBatch.Portable.Permanent"),
                    Loc.Get("OperationBatch.Portable.PermanentExplanation"), "operation-batch.mode.permanent")
            ],
            Settings.PortableDeleteToRecycleBin ? OperationBatchReviewOptionIds.RecycleBin : OperationBatchReviewOptionIds.Permanent,
            (selected, total) => Loc.Get("OperationBatch.SelectedSummary", selected, total),
            selected => selected switch
            {
                0 => Loc.Get("OperationBatch.SelectApps"),
                1 => Loc.Get("OperationBatch.Portable.PrimarySingle"),
                _ => Loc.Get("OperationBatch.Portable.PrimaryMultiple", selected)
            },
            availabilityValidator,
            ShowIcons: Settings.ShowAppIcons,
            UnavailableText: Loc.Get("OperationBatch.Unavailable"));

    protected virtual Task<bool> RunReviewActionAsync(TItem app, string actionId) => Task.FromResult(false);

    protected virtual bool RunCachedSourceRefreshAsSilentMaintenance => false;

    protected virtual CancellationToken CachedSourceRefreshMaintenanceCancellationToken => CancellationToken.None;

    protected virtual Task RefreshCachedAppsSourceAsync(CancellationToken ct) => OnScanAppsAsync(ct);

    /// <summary>
    /// Reads the cache back into rows: it holds each row's model values, which the page passes to
    /// new rows. Null when the page keeps no cache.
    /// </summary>
    protected virtual List<TItem>? ReadCachedApps(string cachedAppsFilePath) => null;

    protected virtual IReadOnlyList<TItem> CreateCacheSnapshot()
    {
        lock (_appsSyncObject)
        {
            return Apps.ToList();
        }
    }

    protected virtual bool IsEligibleForUpdateCheck(TItem app) => !app.IsBusy;

    protected virtual bool CanRunSilentMaintenance(TItem app) => !app.IsBusy;

    protected virtual bool PreserveVisibleMaintenanceState => false;

    protected virtual AppSoftwareRequest CaptureUpdateCheckRequest(TItem app) => AppSoftwareRequestMapper.MapToAppSoftwareRequest(app, app.AppKey);

    protected virtual bool HasPendingSilentOutcome(TItem app) => false;

    protected virtual SWInstaller? CaptureCurrentInstaller(TItem app) => app.SoftwareInstaller;

    protected virtual SWAppSubmission? CaptureCurrentSubmission(TItem app) => app.Submission;

    protected virtual object CaptureSilentValidationState(TItem app) => app.AppKey;

    protected virtual TItem CreateSilentStagingCopy(TItem app) => app;

    protected virtual void ApplySilentStagingOutcome(TItem live, TItem staged)
    {
        if (!ReferenceEquals(live, staged))
            live.SoftwareInstaller = staged.SoftwareInstaller;
    }

    protected virtual void ApplyVisibleStagingOutcome(TItem live, TItem staged)
    {
        if (!ReferenceEquals(live, staged))
            live.SoftwareInstaller = staged.SoftwareInstaller;
    }

    protected virtual void ApplyPendingSilentOutcomesForVisibleCheck(IReadOnlyList<TItem> apps)
    {
    }

    protected virtual void CommitPendingSilentOutcomesWithoutCatalog(IReadOnlyList<TItem> apps)
    {
    }

    protected virtual void OnUpdateBatchCommitted(IReadOnlyCollection<TItem> apps, UpdateRefreshReason reason, bool lowPriority, bool classificationChanged)
    {
        if (classificationChanged && Settings.AutoSortAppsByUpdates)
            OnAutomaticOperationStatusSort(DispatcherPriority.Background);
    }

    protected virtual Task PrepareForUpdateCheckAsync(CancellationToken ct) => Task.CompletedTask;

    protected virtual Task<bool> ReenrichTargetedUpdateCandidateAsync(TItem app, CancellationToken ct) => Task.FromResult(false);

    protected virtual void OnCachedStartupWorkflowTerminated(bool cancelled)
    {
    }

    protected virtual void OnVisibleUpdateCheckTerminated()
    {
    }

    protected virtual Task CompleteAppliedUpdateEnrichmentAsync(List<TItem> appsList, CancellationToken ct) => Task.CompletedTask;

    protected virtual void QueuePostVisibleUpdateMaintenance(IReadOnlyList<TItem> apps)
    {
    }

    #endregion

    #region Used by the pieces .4, .5 and .6

    private readonly HashSet<Guid> _forcedObservedLocalChecks = [];
    private readonly HashSet<Guid> _observedLocalVersionChangeBatchKeys = [];
    private int _observedLocalVersionChangeBatchDepth;
    private TargetedUpdateCheckCoordinator<TItem>? _targetedUpdateCheckCoordinator;
    private OperationBatchReviewModel? _activeOperationBatchReview;

    /// <summary>
    /// The confirmed removal order of the review being run, by row.
    /// </summary>
    private Dictionary<TItem, int>? _confirmedBatchRanks;

    /// <summary>
    /// The removal review the screen shows; null when none is open.
    /// </summary>
    public OperationBatchReviewModel? ActiveOperationBatchReview
    {
        get => _activeOperationBatchReview;
        private set => SetProperty(ref _activeOperationBatchReview, value);
    }

    /// <summary>
    /// Targeted checks of this list run one at a time.
    /// </summary>
    private ITargetedUpdateCheckCoordinator<TItem> TargetedUpdateChecks =>
        _targetedUpdateCheckCoordinator ??= new TargetedUpdateCheckCoordinator<TItem>(CheckTargetedUpdatesAsync);

    /// <summary>
    /// Asks the catalogue about the given rows and applies the answer.
    /// </summary>
    private async Task CheckTargetedUpdatesAsync(IReadOnlyList<TItem> rows, CancellationToken ct)
    {
        var appList = rows.ToList();
        var result = await GetUpdatesResultAsync(appList, ct);
        if (result is not null)
            await FetchAppsUpdatesResultAsync(appList, result, ct: ct);
    }

    /// <summary>
    /// Ends the operation of a row in the given state; a text, when given, becomes its status text.
    /// </summary>
    private static void FinishRowOperation(TItem app, AppOperationState state, string? statusText = null)
    {
        app.SWStatus.SetOperation(state);
        if (statusText is not null)
            app.SWStatus.StatusText = statusText;
    }

    /// <summary>
    /// Marks rows whose installed version changed outside this app, with the other rows matched to
    /// the same package, for a forced update check; returns the rows marked. Within a batch a row
    /// is returned once, however many changes touch it.
    /// </summary>
    public List<TItem> MarkObservedLocalVersionChange(IReadOnlyCollection<TItem> rows)
    {
        var packageUids = rows.Select(row => row.SoftwareInstaller?.PackageUid).OfType<Guid>().ToHashSet();
        List<TItem> affected;
        lock (_appsSyncObject)
        {
            affected = rows
                .Concat(Apps.Where(x => x.SoftwareInstaller?.PackageUid is { } uid && packageUids.Contains(uid)))
                .Distinct()
                .ToList();
        }

        var marked = new List<TItem>(affected.Count);
        lock (_forcedObservedLocalChecks)
        {
            foreach (var row in affected)
            {
                if (_observedLocalVersionChangeBatchDepth > 0 && !_observedLocalVersionChangeBatchKeys.Add(row.AppKey))
                    continue;
                _forcedObservedLocalChecks.Add(row.AppKey);
                marked.Add(row);
            }
        }
        return marked;
    }

    /// <summary>
    /// Starts a batch of observed changes; batches nest and end when the outermost is disposed.
    /// </summary>
    public IDisposable BeginObservedLocalVersionChangeBatch()
    {
        lock (_forcedObservedLocalChecks)
        {
            _observedLocalVersionChangeBatchDepth++;
        }
        return new ObservedLocalVersionChangeBatch(this);
    }

    private bool HasForcedObservedLocalCheck(IEnumerable<TItem> rows)
    {
        lock (_forcedObservedLocalChecks)
        {
            return rows.Any(row => _forcedObservedLocalChecks.Contains(row.AppKey));
        }
    }

    private void CompleteForcedObservedLocalChecks(IEnumerable<TItem> rows)
    {
        lock (_forcedObservedLocalChecks)
        {
            foreach (var row in rows)
                _forcedObservedLocalChecks.Remove(row.AppKey);
        }
    }

    private sealed class ObservedLocalVersionChangeBatch : IDisposable
    {
        private UpdateAppsViewModelBase<TItem>? _owner;

        public ObservedLocalVersionChangeBatch(UpdateAppsViewModelBase<TItem> owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            // A second Dispose does not end another batch.
            if (Interlocked.Exchange(ref _owner, null) is not { } owner)
                return;

            lock (owner._forcedObservedLocalChecks)
            {
                if (--owner._observedLocalVersionChangeBatchDepth == 0)
                    owner._observedLocalVersionChangeBatchKeys.Clear();
            }
        }
    }

    #endregion

    /// <summary>A page's scan: its status while scanning, then the count it found.</summary>
    protected ForegroundOperationDefinition CreateScanOperationDefinition(string name, string scanningKey, string completedFormatKey)
        => new(
            name,
            ForegroundOperationIntent.Scan,
            Loc.Get(scanningKey),
            Loc.Get(completedFormatKey, Apps.Count),
            Loc.Get("Status.Cancelled"),
            Loc.Get("Common.ErrorOccured"),
            FENDANIA.App.UI.Diagnostics.FailureExpectation.ExpectedExternalOutcome,
            terminalStatusFactory: result => result.Outcome == ForegroundOperationOutcome.Completed
                ? Loc.Get(completedFormatKey, Apps.Count)
                : result.Outcome == ForegroundOperationOutcome.Cancelled
                    ? Loc.Get("Status.Cancelled")
                    : Loc.Get("Common.ErrorOccured"));

    #region Local cache

    /// <summary>
    /// Loads the cached list; returns false when caching is off, a refresh is running or the cache
    /// is missing, empty or older than <see cref="CacheLifeTime"/>.
    /// </summary>
    public async Task<bool> GetAppsLocalAsync()
    {
        if (!UseLocalCache || IsRefreshing)
            return false;

        IsRefreshing = true;
        try
        {
            var newApps = await Task.Run(() =>
            {
                using var sw = new StopClock("Getting cached application values...", Logger, false);
                if (!File.Exists(CachedAppsFilePath))
                    return null;

                var fi = new FileInfo(CachedAppsFilePath);
                if (fi.LastWriteTime.Add(CacheLifeTime) < DateTime.Now)
                {
                    Logger.LogDebug("Skipping cached application values, the cache is too old {LastWriteTime}", fi.LastWriteTime);
                    return null;
                }

                var cached = ReadCachedApps(CachedAppsFilePath);
                if (cached is { Count: > 0 } && fi.LastWriteTime.IsRebootedSince())
                {
                    // A reboot since the cache was written means the pending restarts happened.
                    foreach (var app in cached)
                        app.RestartRequired = false;
                }
                return cached;
            });

            if (newApps is not { Count: > 0 })
                return false;

            var newAppList = new List<TItem>(newApps.Count);
            foreach (var app in newApps)
                AddNewApp(newAppList, app);

            SetApps(newAppList, Settings.AutoSortAppsByUpdates);
            OnGotLocalApps();
            IsViewRefreshed = true;
            return true;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Loading the cached application list failed");
            return false;
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    /// <summary>
    /// Shows the cached list (unless a scan without cache is asked for) and scans when the list is
    /// still empty or a scan is asked for.
    /// </summary>
    public async Task LoadListIfNeededAsync(bool scanWithoutCache)
    {
        if (!scanWithoutCache && await GetAppsLocalAsync())
        {
            await RunCachedStartupWorkflowAsync();
            return;
        }

        if (scanWithoutCache || Apps.Count == 0)
            await RequestRefreshAsync(acknowledgeTerminalOperations: false);
    }

    /// <summary>
    /// True from the moment a cached list is shown until its source refresh and first update
    /// check have ended.
    /// </summary>
    protected bool IsCachedStartupWorkflowActive { get; private set; }

    /// <summary>
    /// Brings a list shown from the cache up to date with its source, then checks it for updates.
    /// </summary>
    private async Task RunCachedStartupWorkflowAsync()
    {
        IsCachedStartupWorkflowActive = true;
        var cancelled = false;
        try
        {
            if (RunCachedSourceRefreshAsSilentMaintenance)
            {
                try
                {
                    await RefreshCachedAppsSourceAsync(CachedSourceRefreshMaintenanceCancellationToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Logger.LogError(ex, "Refreshing the cached application list failed");
                }
            }

            var result = await RunForegroundOperationAsync(CreateRefreshOperationDefinition(), async (_, ct) =>
            {
                if (!RunCachedSourceRefreshAsSilentMaintenance)
                    await RefreshCachedAppsSourceAsync(ct);
                await OnCheckUpdatesAsync(ct);
            });
            cancelled = result.Outcome == ForegroundOperationOutcome.Cancelled;
        }
        catch (OperationCanceledException)
        {
            cancelled = true;
        }
        finally
        {
            IsCachedStartupWorkflowActive = false;
            OnCachedStartupWorkflowTerminated(cancelled);
        }
    }

    /// <summary>
    /// Saves the cached list without waiting for it.
    /// </summary>
    protected void SaveLocalCache() => _ = SaveAppsLocalAsync();

    public async Task SaveAppsLocalAsync()
    {
        if (!UseLocalCache)
        {
            if (File.Exists(CachedAppsFilePath))
                File.Delete(CachedAppsFilePath);
            return;
        }

        var snapshot = CreateCacheSnapshot();
        await Task.Run(() =>
        {
            using var sw = new StopClock("Saving application cache values...", Logger, false);
            try
            {
                JsonFileHelper.SaveJsonFile(snapshot, CachedAppsFilePath);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Saving the cached application list failed");
            }
        });
    }

    #endregion

    #region Counts and badges

    public void RefreshUpdatesCount() => AppsWithUpdates = Apps.Where(x => x.IsUpdateAvailable).ToList();

    public List<TItem> AppsWithUpdates
    {
        get => _appsWithUpdates;
        private set
        {
            if (!SetProperty(ref _appsWithUpdates, value))
                return;

            OnPropertyChanged(nameof(HasOnlyMinorUpdates));
            OnPropertyChanged(nameof(HasAnyMajorUpdates));
            OnPropertyChanged(nameof(HasAnyMinorUpdates));
            OnPropertyChanged(nameof(HasAnyMajorUpdatesVisible));
            OnPropertyChanged(nameof(HasAnyMinorUpdatesVisible));
            OnPropertyChanged(nameof(IsAllUpToDate));
            OnPropertyChanged(nameof(IsAllUpToDateVisible));
            OnPropertyChanged(nameof(MajorUpdatesCount));
            OnPropertyChanged(nameof(MinorUpdatesCount));
            OnPropertyChanged(nameof(NullTotalUpdatesCount));
            OnPropertyChanged(nameof(BadgeUpdateTooltip));
            OnPropertyChanged(nameof(TotalUpToDateCount));
            OnPropertyChanged(nameof(TotalMatchCount));
        }
    }

    public string BadgeUpdateTooltip =>
        NullTotalUpdatesCount is { } count ? Loc.Get("Apps.UpdatesAvailableFormat", count) : string.Empty;

    /// <summary>
    /// Counts distinct packages, so the 32- and 64-bit entries of one package count once.
    /// </summary>
    public int? NullTotalUpdatesCount => AppsWithUpdates.Count > 0
        ? AppsWithUpdates.Select(x => x.SoftwareInstaller?.PackageUid).Distinct().Count()
        : null;

    public int TotalUpToDateCount => Apps.Count(x => x.HasSoftwareInstaller && !x.IsUpdateAvailable);

    public int TotalMatchCount => Apps.Count(x => x.HasSoftwareInstaller);

    public bool HasOnlyMinorUpdates => AppsWithUpdates.Count > 0 && AppsWithUpdates.All(x => x.IsMinorUpdate);

    public bool HasAnyMinorUpdates => AppsWithUpdates.Any(x => x.IsMinorUpdate);

    public Visibility HasAnyMinorUpdatesVisible => HasAnyMinorUpdates.ToVisibility();

    public int MinorUpdatesCount => AppsWithUpdates.Count(x => x.IsMinorUpdate);

    public bool HasAnyMajorUpdates => AppsWithUpdates.Any(x => x.IsMajorUpdate);

    public Visibility HasAnyMajorUpdatesVisible => HasAnyMajorUpdates.ToVisibility();

    public int MajorUpdatesCount => AppsWithUpdates.Count(x => x.IsMajorUpdate);

    /// <summary>
    /// Needs a completed check and a non-empty list.
    /// </summary>
    public bool IsAllUpToDate => Apps.Count > 0 && HasUpdatesBeenChecked && AppsWithUpdates.Count == 0;

    public Visibility IsAllUpToDateVisible => IsAllUpToDate.ToVisibility();

    public List<TItem> CheckedAppsWithUpdates => CheckedApps.Where(x => x.IsUpdateAvailable).ToList();

    public override string CheckedDownloadFileSize => ((ulong)CheckedAppsWithUpdates.Sum(x => x.SoftwareInstaller?.DownloadSize ?? 0)).ToFileSize();

    public string CheckedProgramsSize => ((ulong)CheckedApps.Sum(x => x.AppSize)).ToFileSize();

    public override string ToolbarUpdatesText => $"{CheckedAppsWithUpdates.Count} / {AppsWithUpdates.Count}";

    protected override void OnCheckedAppsChange()
    {
        base.OnCheckedAppsChange();
        RefreshUpdatesCount();
        OnPropertyChanged(nameof(CheckedAppsWithUpdates));
        OnPropertyChanged(nameof(CheckedProgramsSize));
        OnPropertyChanged(nameof(CheckedDownloadFileSize));
        OnPropertyChanged(nameof(ToolbarUpdatesText));
    }

    #endregion

    #region State

    public bool HasUpdatesBeenChecked
    {
        get => _hasUpdatesBeenChecked;
        protected set
        {
            if (SetProperty(ref _hasUpdatesBeenChecked, value))
            {
                OnPropertyChanged(nameof(HasUpdatesBeenCheckedVisible));
                OnPropertyChanged(nameof(IsAllUpToDate));
                OnPropertyChanged(nameof(IsAllUpToDateVisible));
            }
        }
    }

    public Visibility HasUpdatesBeenCheckedVisible => HasUpdatesBeenChecked.ToVisibility();

    public string LastUpdateCheckText => LastUpdateCheck?.ToString("g") ?? "Unavailable";

    public bool IsCheckingUpdates
    {
        get => _isCheckingUpdates;
        private set
        {
            SetProperty(ref _isCheckingUpdates, value);
            OnPropertyChanged(nameof(IsBusy));
            UpdateToolButtonsCanExecute();
        }
    }

    public bool IsUninstalling
    {
        get => _isUninstalling;
        set
        {
            SetProperty(ref _isUninstalling, value);
            OnPropertyChanged(nameof(IsBusy));
            UpdateToolButtonsCanExecute();
        }
    }

    /// <summary>
    /// Update checks and removals keep the screen busy as well.
    /// </summary>
    public override bool IsBusy
    {
        get => base.IsBusy || IsCheckingUpdates || IsUninstalling;
        set => base.IsBusy = value;
    }

    public bool CanSubmitApps => !IsBusy && CheckedApps.Any(x => x.CanSubmitApp);

    /// <summary>
    /// Refreshes the tool buttons and tells the main view model that this list's updates changed,
    /// so it withdraws the available-updates toast once no list has any.
    /// </summary>
    protected void NotifyUpdateAvailabilityChanged()
    {
        UpdateToolButtonsCanExecute();
        Messenger.Send(new Messaging.MainViewMessage(this, Messaging.MainViewMessageIds.UpdateAvailabilityChanged));
    }

    public override void UpdateToolButtonsCanExecute()
    {
        base.UpdateToolButtonsCanExecute();
        WpfHelper.Invoke(() =>
        {
            RefreshUpdatesCount();
            CheckUpdatesCommand.NotifyCanExecuteChanged();
            SetUpdatesCheckedCommand.NotifyCanExecuteChanged();
            UninstallCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(CanSubmitApps));
            SubmitAppCommand.NotifyCanExecuteChanged();
            SortAppsByStatusCommand.NotifyCanExecuteChanged();
        }, DispatcherPriority.Normal);
    }

    #endregion

    #region Filter and order

    public AppsFilterType SelectedAppsFilter
    {
        get => _selectedAppsFilter;
        set
        {
            // Without a list or while refreshing the filter takes effect on the next refresh.
            SetProperty(ref _selectedAppsFilter, value);
            if (!IsRefreshing && Apps.Count != 0)
                FilterApps();
        }
    }

    protected override Predicate<object> GetFilterAppView()
    {
        var searchPredicate = base.GetFilterAppView();
        var selectedAppsFilter = SelectedAppsFilter;
        return obj =>
        {
            var x = (TItem)obj;
            var result = selectedAppsFilter switch
            {
                AppsFilterType.View => true,
                AppsFilterType.ShortcutOnly => x.HasSoftwareInstaller,
                _ when x.IgnoreUpdate.IgnoreType != IgnoreVersionType.None => false,
                AppsFilterType.UpdatesOnly => x.IsUpdateAvailable,
                AppsFilterType.UpToDate => x.HasSoftwareInstaller && !x.IsUpdateAvailable,
                AppsFilterType.SubmittedOnline => x.IsSubmitted,
                AppsFilterType.NotRegisteredOnline => !x.HasSoftwareInstaller && !x.IsSubmitted,
                _ => true,
            };
            return result && searchPredicate(obj);
        };
    }

    public override List<TItem> GetOrderApps(IEnumerable<TItem> list, bool byStatus)
    {
        var ordered = list
            .OrderBy(x => x.DisplayName)
            .ThenByDescending(x => x.Platform)
            .ThenByDescending(x => x.DisplayVersionFull)
            .ToList();
        return byStatus ? base.GetOrderApps(ordered, true) : ordered;
    }

    public void RefreshAppsList(bool sortList)
    {
        List<TItem> apps;
        lock (_appsSyncObject)
        {
            apps = Apps.ToList();
        }
        ReplaceVisibleApps(GetOrderApps(apps, sortList), AppsViewportDisposition.Preserve);
        RefreshUpdatesCount();
    }

    public void RestoreNormalAppsOrder() => RefreshAppsList(sortList: false);

    #endregion

    #region Rows

    public void RemoveApp(IUpdateSWInstallerViewModel app, bool setStatus)
    {
        if (app is not TItem item)
            return;

        RemoveApp(item, item.DisplayName ?? string.Empty, setStatus);

        // The row is gone from the list first, so the saved cache leaves it out.
        SaveLocalCache();
    }

    /// <summary>
    /// Takes the row out of the list. Without updateUi the caller refreshes status, counts and
    /// filter itself (a reconciliation removing several rows).
    /// </summary>
    protected void RemoveApp(TItem app, string displayName, bool updateUi)
    {
        WpfHelper.Invoke(() =>
        {
            lock (_appsSyncObject)
            {
                Apps.Remove(app);
            }
            if (!updateUi)
                return;
            PublishStatus(StatusFieldChange.Set(Loc.Get("Apps.RemovedFormat", displayName)), StatusFieldChange.Preserve);
            RecalculateAppsTotalCount();
            FilterApps();
            RefreshUpdatesCount();
        }, DispatcherPriority.Normal);
    }

    /// <summary>
    /// True while the row is busy or an install, update or removal runs on it; background
    /// catalogue work leaves such rows alone.
    /// </summary>
    protected static bool IsCatalogMutationBusy(TItem app) => app.IsBusy || app.SWStatus.IsOperationInProgress();

    /// <summary>
    /// Gives the rows their remembered local settings (ignored updates, pending restart,
    /// submission) and the status those settings call for.
    /// </summary>
    protected static void AttachRememberedState(IEnumerable<TItem> apps)
    {
        foreach (var app in apps)
        {
            app.RestartRequired = app.GetOrAddAppSettings().RestartRequired;
            app.ApplyRememberedStatus();
        }
    }

    public void OnAppBecameIdle(IUpdateSWInstallerViewModel app)
    {
        if (app is TItem item)
            item.RaiseCanExecuteCommands();
        UpdateToolButtonsCanExecute();
    }

    public bool IsAutomaticSelectionUntouched(IUpdateSWInstallerViewModel? excludedApp = null) =>
        Apps.Where(x => !ReferenceEquals(x, excludedApp)).All(x => x.IsChecked == (Settings.AppsUpdatesAutoCheck && x.CanUpdate));

    public Task ApplyIgnoreUpdateAsync(IUpdateSWInstallerViewModel app, IgnoreVersionType ignoreType, Version versionToIgnore) =>
        app is TItem item ? ApplyIgnoreUpdateAsync(item, ignoreType, versionToIgnore) : Task.CompletedTask;

    public async Task ApplyIgnoreUpdateAsync(TItem app, IgnoreVersionType ignoreType, Version versionToIgnore)
    {
        // Through the row's local settings, so the choice is remembered.
        var ignoreUpdate = app.GetOrAddAppSettings().IgnoreUpdate ??= new IgnoreUpdate();
        ignoreUpdate.IgnoreType = ignoreType;
        ignoreUpdate.VersionToIgnore = ignoreType == IgnoreVersionType.None ? null! : versionToIgnore;
        app.RaiseAppSettingsChanged();
        LocalAppService.Save();
        await RefreshUpdate(app, UpdateRefreshReason.ExplicitUserCheck);
        FilterApps();
        await SaveAppsLocalAsync();
    }

    public Task OpenSubmitAppAsync(IUpdateSWInstallerViewModel app) =>
        app is TItem item ? OpenSubmitAppAsync(item) : Task.CompletedTask;

    public Task OpenSubmitAppAsync(TItem appVM) => SubmitAppAsync(appVM);

    #endregion

    #region Update checks

    public void SetUpdatesChecked()
    {
        WpfHelper.Invoke(() =>
        {
            foreach (var app in Apps)
                app.IsChecked = app.CanUpdate;
            RefreshCheckedItems();
        }, DispatcherPriority.Normal);
    }

    /// <summary>
    /// Checks the whole list against the catalogue and applies the result.
    /// </summary>
    public async Task OnCheckUpdatesAsync(CancellationToken ct, bool disableNotify = false)
    {
        if (IsCheckingUpdates)
            return;

        IsCheckingUpdates = true;
        try
        {
            await PrepareForUpdateCheckAsync(ct);
            var apps = Apps.Where(IsEligibleForUpdateCheck).ToList();
            var result = apps.Count == 0
                ? null
                : await AppUpdatesService.GetUpdatesAsync(apps.Select(CaptureUpdateCheckRequest).ToList(), apps[0].IsPortable, ct);
            ct.ThrowIfCancellationRequested();
            HasUpdatesBeenChecked = true;
            LastUpdateCheck = DateTime.Now;
            await RefreshUpdates(apps, result, ct);
            // The main view model gathers the lists' announcements into one available-updates toast.
            if (!disableNotify)
                Messenger.Send(new Messaging.MainViewMessage(this, Messaging.MainViewMessageIds.UpdatesAvailable));
        }
        finally
        {
            IsCheckingUpdates = false;
            OnVisibleUpdateCheckTerminated();
        }
    }

    public async Task RefreshUpdates(List<TItem>? appList = null, SWUpdateCheckResult? appUpdatesCheck = null, CancellationToken ct = default)
    {
        if (!HasUpdatesBeenChecked)
            return;

        appList ??= Apps.ToList();
        appUpdatesCheck ??= await AppUpdatesService.GetUpdatesAsync(appList.Select(CaptureUpdateCheckRequest).ToList(), appList.FirstOrDefault()?.IsPortable ?? false, ct);

        WpfHelper.Invoke(() =>
        {
            foreach (var app in appList)
            {
                app.Submission = appUpdatesCheck.Submissions?.GetValueOrDefault(app.AppKey);
                app.ApplyUpdateMatch(appUpdatesCheck);
            }
            AddNewUpdates(appList);
            UpdateRelatedAppRows(appUpdatesCheck, null);
            if (Settings.AppsUpdatesAutoCheck)
                SetUpdatesChecked();
            RefreshUpdatesCount();
            FilterApps();
        }, DispatcherPriority.Normal);

        await SaveAppsLocalAsync();
    }

    public Task RefreshUpdate(TItem app, UpdateRefreshReason reason = UpdateRefreshReason.ExplicitUserCheck) =>
        RefreshTargetedUpdatesAsync([app], reason, CancellationToken.None);

    #endregion

    #region Automatic updates

    /// <summary>
    /// Scans, checks and applies every update silently; returns how many rows were updated.
    /// </summary>
    public async Task<int> AutoInstallUpdates()
    {
        await PrepareAutomaticUpdateRunAsync(announceAvailableUpdates: false, CancellationToken.None);
        var appsToUpdate = Apps.Where(x => x.IsUpdateAvailable && x.CanUpdateSilent).ToList();
        return appsToUpdate.Count == 0 ? 0 : await UpdateAppsAsync(appsToUpdate, silent: true, autoApplyAllUpdates: true);
    }

    public async Task PrepareAutomaticUpdateRunAsync(bool announceAvailableUpdates, CancellationToken cancellationToken)
    {
        // An empty list is scanned first, and the scan checks it as well.
        if (Apps.Count == 0)
        {
            _announceScanUpdates = announceAvailableUpdates;
            try
            {
                await LoadListIfNeededAsync(scanWithoutCache: true);
            }
            finally
            {
                _announceScanUpdates = true;
            }
        }
        else
            await OnCheckUpdatesAsync(cancellationToken, disableNotify: !announceAvailableUpdates);
    }

    public async Task<IReadOnlyList<AutomaticUpdateRunItem>> ApplyAutomaticUpdatesAsync(AutomaticUpdateBatchOptions options, CancellationToken cancellationToken)
    {
        var batch = new AutomaticUpdateBatch(options, Apps.Where(a => a.IsUpdateAvailable));
        await RunAutomaticUpdateAsync(batch);
        return batch.Complete(cancellationToken.IsCancellationRequested);
    }

    #endregion

    #region Commands

    private RelayCommand? _setUpdatesCheckedCommand;
    public RelayCommand SetUpdatesCheckedCommand => _setUpdatesCheckedCommand ??= new(SetUpdatesChecked, () => !IsBusy && AppsWithUpdates.Count != 0);

    private RelayCommand? _checkUpdatesCommand;
    public RelayCommand CheckUpdatesCommand => _checkUpdatesCommand ??= new(
        () => _ = RunForegroundOperationAsync(CreateRefreshOperationDefinition(), (_, ct) => OnCheckUpdatesAsync(ct), CancellationToken.None),
        () => !IsBusy);

    private RelayCommand? _submitAppCommand;
    public RelayCommand SubmitAppCommand => _submitAppCommand ??= new(() => _ = SubmitAppAsync(SelectedApp), () => SelectedApp is { CanSubmitApp: true } && !IsBusy);

    private RelayCommand? _uninstallCommand;
    public RelayCommand UninstallCommand => _uninstallCommand ??= new(
        () => _ = UninstallSelectedApps(CheckedApps.Count > 0 ? CheckedApps : SelectedApp is null ? [] : [SelectedApp]),
        () => !IsBusy && (CheckedApps.Count > 0 || SelectedApp is not null));

    private RelayCommand? _sortAppsByStatusCommand;
    public RelayCommand SortAppsByStatusCommand => _sortAppsByStatusCommand ??= new(() => RefreshAppsList(sortList: true), () => !IsBusy && Apps.Count > 0);

    #endregion

    #region Apply

    protected override async Task RefreshView(CancellationToken ct)
    {
        try
        {
            SWInstallsCache.StartGetSoftwareInstalls(ct);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Logger.LogError(ex, "Starting the catalogue download failed");
        }

        await OnScanAppsAsync(ct);
        IsViewRefreshed = true;
        ct.ThrowIfCancellationRequested();
        await OnCheckUpdatesAsync(ct, disableNotify: !_announceScanUpdates);
    }

    // Whether the check that follows a scan announces the updates it finds.
    private bool _announceScanUpdates = true;

    // The update pipeline installs what it downloads only under an Update intent.
    protected override ForegroundOperationIntent ApplyIntent => ForegroundOperationIntent.Update;

    protected override async Task ApplyUpdatesAsync(bool silent, CancellationToken ct, bool autoApplyAllUpdates = false)
    {
        // The checked rows were filtered to those with a catalog match when the apply began.
        var appsToUpdate = autoApplyAllUpdates ? GetAppsToUpdate(false, null) : AppsToUpdate;
        if (appsToUpdate.Count > 0)
            await UpdateAppsAsync(appsToUpdate, silent, autoApplyAllUpdates, CurrentForegroundOperation, ct);
    }

    protected override async Task ApplySingleUpdateAsync(TItem item, bool silent, CancellationToken ct) =>
        await UpdateAppsAsync([item], silent, false, CurrentForegroundOperation, ct);

    #endregion

    #region Used by the pieces .cs, .2 and .3

    private const AppBatchStage InstallUpdateStage = AppBatchStage.Apply;

    /// <summary>
    /// The package installer can take a batch; every batch run clears it.
    /// </summary>
    private bool wingetReady;

    /// <summary>
    /// The automatic update run being applied, if any.
    /// </summary>
    private AutomaticUpdateBatch? automaticUpdateBatch;

    /// <summary>
    /// Rows updated by the package-installer batches of this list.
    /// </summary>
    protected int UpdatedCount { get; set; }

    /// <summary>
    /// The row whose failed removal is checked again; the status it had before counts as failed too.
    /// </summary>
    protected TItem? FailedShouldRecheck { get; set; }

    /// <summary>
    /// Rows outside AppsToUpdate that share a package with one of them, grouped by package.
    /// </summary>
    private List<IGrouping<Guid, TItem>> GroupedOtherMatchedApps
    {
        get
        {
            var groupedApps = AppsToUpdate.GroupBy(x => x.SoftwareInstaller.PackageUid).ToList();
            return Apps.Where(x => IsOtherMatchedApp(x, AppsToUpdate, groupedApps))
                .GroupBy(x => x.SoftwareInstaller.PackageUid)
                .ToList();
        }
    }

    private ForegroundOperationDefinition CreateAutomaticUpdateOperationDefinition()
    {
        var items = GetAppsToUpdate(false, null);
        return new(
            GetType().Name + ".AutomaticUpdate",
            ForegroundOperationIntent.Update,
            ZalnoRia.Core.WPF.Localization.Loc.Get("Status.ApplyingApplicationsFormat", items.Count),
            ZalnoRia.Core.WPF.Localization.Loc.Get("Status.ApplyingApplicationsCompletedFormat", items.Count),
            ZalnoRia.Core.WPF.Localization.Loc.Get("Status.ApplyingApplicationsCancelled"),
            ZalnoRia.Core.WPF.Localization.Loc.Get("Common.ErrorOccured"),
            FENDANIA.App.UI.Diagnostics.FailureExpectation.ExpectedExternalOutcome,
            itemIds: items.Select(GetForegroundOperationItemId));
    }

    /// <summary>
    /// Applies the updates within the running foreground operation; returns how many rows were updated.
    /// </summary>
    private async Task<int> ApplyUpdatesWithCountAsync(bool silent, CancellationToken ct, bool autoApplyAllUpdates, AutomaticUpdateBatch? automatic)
    {
        var appsToUpdate = GetAppsToUpdate(!autoApplyAllUpdates, null);
        if (appsToUpdate.Count == 0)
            return 0;

        automaticUpdateBatch = automatic;
        try
        {
            return await UpdateAppsAsync(appsToUpdate, silent, autoApplyAllUpdates, CurrentForegroundOperation, ct, automatic);
        }
        finally
        {
            automaticUpdateBatch = null;
        }
    }

    /// <summary>
    /// Sets only the status text of the rows, on the UI thread.
    /// </summary>
    private Task UpdateUpdateStatusOnly(IEnumerable<TItem> rows, string statusText)
    {
        WpfHelper.Invoke(() =>
        {
            foreach (var row in rows)
                row.SWStatus.StatusText = statusText;
        }, DispatcherPriority.Normal);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Closes the app's processes before its update when the settings ask for it.
    /// </summary>
    private async Task TryCloseAppBeforeUpdate(TItem app, CancellationToken ct)
    {
        if (Settings.CloseProcessBeforeInstall && app is ILocalAppRowViewModel { StopExecutable: { Length: > 0 } stopExecutable } row)
            await row.StopAppProcessesAsync(row.ProcessService.GetExecutableStopTargets(stopExecutable), ProcessStopMode.Graceful, ct);
    }

    /// <summary>
    /// The exception a failed group reports: one a row recorded during the batch, else the failure
    /// given, else a general one naming the stage.
    /// </summary>
    private Exception ResolveUpdateGroupFailureException(
        IReadOnlyList<TItem> items,
        IReadOnlyList<Exception?> previousExceptions,
        Exception? failure,
        AppBatchStage operation)
    {
        for (var i = 0; i < items.Count; i++)
        {
            var exception = items[i].SWStatus.LastException;
            if (exception is not null && !ReferenceEquals(exception, previousExceptions[i]))
                return exception;
        }

        return failure ?? new InvalidOperationException($"{operation} did not complete for the update of '{GetForegroundOperationItemId(items[0])}'.");
    }

    private void RecordUpdateGroupCompleted(ForegroundOperationSession? session, IReadOnlyList<TItem> items)
    {
        foreach (var app in items)
        {
            app.SWStatus.SetStatus(SWPackageStatus.Completed, ZalnoRia.Core.WPF.Localization.Loc.Get("Status.UpdateCompleted"));
            session?.RecordItemCompleted(GetForegroundOperationItemId(app));
        }
    }

    private void RecordUpdateGroupFailure(
        ForegroundOperationSession? session,
        IReadOnlyList<TItem> items,
        IReadOnlyList<Exception?> previousExceptions,
        Exception? failure,
        AppBatchStage operation,
        FENDANIA.App.UI.Diagnostics.FailureExpectation failureExpectation)
    {
        var exception = ResolveUpdateGroupFailureException(items, previousExceptions, failure, operation);
        foreach (var app in items)
        {
            // A row already showing this failure keeps its status.
            if (!ReferenceEquals(app.SWStatus.LastException, exception))
                app.SWStatus.SetException(exception);
            session?.RecordItemFailed(GetForegroundOperationItemId(app), exception, failureExpectation, null, CreateDiagnosticPackageContext(app));
        }
    }

    private void RecordUpdateGroupCancelled(ForegroundOperationSession? session, IReadOnlyList<TItem> items)
    {
        foreach (var app in items)
        {
            app.SWStatus.SetStatus(SWPackageStatus.Cancelled, ZalnoRia.Core.WPF.Localization.Loc.Get("Status.Cancelled"));
            session?.RecordItemCancelled(GetForegroundOperationItemId(app));
        }
    }

    /// <summary>
    /// A skipped group was not run: its rows end not completed.
    /// </summary>
    private void RecordUpdateGroupSkipped(ForegroundOperationSession? session, IReadOnlyList<TItem> items)
    {
        foreach (var app in items)
        {
            app.SWStatus.SetStatus(SWPackageStatus.NotCompleted, ZalnoRia.Core.WPF.Localization.Loc.Get("Status.UpdateNotCompleted"));
            session?.RecordItemNotCompleted(GetForegroundOperationItemId(app));
        }
    }

    /// <summary>
    /// Shows on the live rows the update verdicts just committed from their staged copies, then
    /// the counts and the filter.
    /// </summary>
    private void ApplyVisibleStagingPresentation(IEnumerable<TItem> stages)
    {
        var keys = stages.Select(stage => stage.AppKey).ToHashSet();
        foreach (var row in Apps.Where(row => keys.Contains(row.AppKey)))
            row.SetAppUpdateStatus();
        RefreshUpdatesCount();
        FilterApps();
    }

    /// <summary>
    /// Whether a batch may check its rows again by the automatic selection: foreground batches when
    /// the setting is on, background ones only while the user left the selection as it was.
    /// </summary>
    private bool IsAutomaticSelectionRegenerable(bool lowPriority) =>
        Settings.AppsUpdatesAutoCheck && (!lowPriority || IsAutomaticSelectionUntouched());

    private void ApplyTargetedAutomaticSelection(IReadOnlyCollection<TItem> rows, bool allowRegeneration)
    {
        if (!allowRegeneration)
            return;

        foreach (var row in rows)
            row.IsChecked = row.CanUpdate;
        RefreshCheckedItems();
    }

    /// <summary>
    /// Takes the row's catalog match, update verdict and check; the action puts them back and
    /// shows the status they give.
    /// </summary>
    private static Action CreateVisibleUpdateRollback(TItem row)
    {
        var installer = row.SoftwareInstaller;
        var verdict = row.UpdateVerdict;
        var kind = row.UpdateKind;
        var superseded = row.UpdateSuperseded;
        var isChecked = row.IsChecked;
        return () =>
        {
            row.SoftwareInstaller = installer;
            row.UpdateVerdict = verdict;
            row.UpdateKind = kind;
            row.UpdateSuperseded = superseded;
            row.SetAppUpdateStatus();
            row.IsChecked = isChecked;
        };
    }

    /// <summary>
    /// Posts the row's update status as one low-priority batch over the given list identity.
    /// </summary>
    private void Post_UpdateInstallStatus(
        TItem app,
        Func<CoreObservable.IStatusSource, CoreObservable.IStatusSource> configureSource,
        IReadOnlyCollection<TItem> identity,
        UpdateRefreshReason? reason)
        => ApplySourceStatus(app, configureSource, identity, reason, lowPriority: true);

    /// <summary>
    /// Sets one row's update status inside a committed batch; a row no longer in the list it was
    /// taken from is left alone.
    /// </summary>
    private void BatchUpdate_InstallStatus(
        TItem app,
        Func<CoreObservable.IStatusSource, CoreObservable.IStatusSource> configureSource,
        IReadOnlyCollection<TItem> identity,
        UpdateRefreshReason? reason,
        bool lowPriority)
    {
        if (!identity.Contains(app))
            return;

        configureSource(new InstallerStatusSource(app)).ApplyStatus();
    }

    /// <summary>
    /// The row's update status taken from its installer.
    /// </summary>
    private sealed class InstallerStatusSource(TItem app) : CoreObservable.IStatusSource
    {
        public void ApplyStatus() => app.SetAppUpdateStatus();
    }

    #endregion
}
