/*
 * Holds the rows of an app list screen and keeps their filtered, ordered view, the checked subset
 * and the enabled state of every command in step. Derived classes load rows in RefreshView and
 * apply them in ApplyUpdatesAsync or ApplySingleUpdateAsync. The base wraps each of these in a
 * foreground operation from the injected runner and sets IsRefreshing or IsApplyingUpdates around
 * it; those flags drive IsBusy and the CanExecute of the commands. Row changes go through
 * ReplaceVisibleApps, which raises PresentationResetting and PresentationResetCompleted around the
 * swap and then refilters and recounts. Every change to the checks ends in RefreshCheckedItems,
 * which rebuilds CheckedApps and re-queries the commands on the UI thread.
 */
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using ZalnoRia.Core.WPF.DataTypes;
using ZalnoRia.InstalledApps.Models;
using ZalnoRia.Core.WPF.Helpers;
using ZalnoRia.Core.WPF.Localization;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using FENDANIA.App.Models;
using FENDANIA.App.UI.Diagnostics;
using FENDANIA.App.UI.Operations;
using FENDANIA.App.UI.Presentation;
using FENDANIA.App.UI.Services;
using FENDANIA.PrivilegedOperations;

namespace FENDANIA.App.UI.ViewModels;

/// <summary>
/// Base of every app list screen: the rows and their filtered, ordered view, the checked rows,
/// search, the refresh and apply commands run as foreground operations, and export.
/// </summary>
public abstract class SWAppsViewModelBase<TItem> : CommonViewModel, ISWAppsViewModelBase<TItem>, IAppsPresentationTransaction
    where TItem : class, IAppRowViewModel, ICheckable
{
    /// <summary>
    /// Null only through the designer constructor; RunForegroundOperationAsync throws when it is
    /// null.
    /// </summary>
    private readonly IForegroundOperationRunner? _foregroundOperationRunner;
    /// <summary>
    /// Built lazily by View and null until it is first read.
    /// </summary>
    private ICollectionView? _view;
    private TItem? _selectedApp;
    private string? _searchText;
    private bool _isRefreshing;
    private bool _isViewRefreshed;
    private bool _isApplyingUpdates;
    private bool _restartRequired;
    private int _appsFilteredCount;
    private int _appsTotalCount;
    /// <summary>
    /// A snapshot that RefreshCheckedItems rebuilds, not kept in step with each IsChecked change;
    /// it starts empty, so the toolbar count reads 0.
    /// </summary>
    private List<TItem> _checkedApps = new(0);
    /// <summary>
    /// Set by the runner's start callback and put back to its earlier value in
    /// RunForegroundOperationAsync's finally.
    /// </summary>
    private ForegroundOperationSession? _currentForegroundOperation;

    protected SWAppsViewModelBase(
        IAppPackageFetchService fetchService,
        ILogger logger,
        SettingsModel settings,
        SWInstallsCacheService swInstallsCache,
        IForegroundOperationRunner foregroundOperationRunner,
        IStatusPresenter? statusPresenter = null)
        : base(logger, settings, statusPresenter)
    {
        FetchService = fetchService;
        SWInstallsCache = swInstallsCache;
        _foregroundOperationRunner = foregroundOperationRunner;
    }

    /// <summary>
    /// For designers only: no services, nothing can run.
    /// </summary>
    protected SWAppsViewModelBase()
        : base(null!, null!)
    {
        // No runner is set either, so RunForegroundOperationAsync throws on this instance before
        // any body could reach these services.
        FetchService = null!;
        SWInstallsCache = null!;
    }

    /// <summary>
    /// Raised only when a refresh operation ends as Completed, not when it is cancelled or fails.
    /// </summary>
    public event EventHandler? OnRefreshCompleted;

    /// <summary>
    /// Raised through RaiseAppChanged.
    /// </summary>
    public event EventHandler? OnAppChanged;

    /// <summary>
    /// Raised on the UI thread just before Apps is replaced; the same args object then goes to
    /// PresentationResetCompleted.
    /// </summary>
    public event EventHandler<AppsPresentationResetEventArgs>? PresentationResetting;

    /// <summary>
    /// Raised from a finally block, so it follows PresentationResetting even when the swap throws.
    /// </summary>
    public event EventHandler<AppsPresentationResetEventArgs>? PresentationResetCompleted;

    protected IAppPackageFetchService FetchService { get; }

    protected SWInstallsCacheService SWInstallsCache { get; }

    public ConcurrentObservableCollection<TItem> Apps { get; } = new();

    /// <summary>
    /// Created on first use, so the filter a derived class supplies sees its own fields set.
    /// </summary>
    public ICollectionView View
    {
        get
        {
            if (_view is null)
            {
                // The default view is shared by every binding to the same collection, so its
                // filter applies to all of them.
                _view = CollectionViewSource.GetDefaultView(Apps);
                // The predicate captures the search text as it is now; FilterApps assigns a new
                // one when the text changes.
                _view.Filter = GetFilterAppView();
            }
            return _view;
        }
    }

    /// <summary>The rows the current operation works on.</summary>
    public List<TItem> AppsToUpdate { get; protected set; } = new(0);

    /// <summary>
    /// Replaced with a new list rather than changed in place, so bindings see a property change.
    /// </summary>
    public List<TItem> CheckedApps
    {
        get => _checkedApps;
        private set => SetProperty(ref _checkedApps, value);
    }

    public TItem? SelectedApp
    {
        get => _selectedApp;
        set
        {
            SetProperty(ref _selectedApp, value);
            // Raised whether or not SetProperty saw a change, because the row context menu depends
            // on the selection.
            OnPropertyChanged(nameof(CanShowRowContextMenu));
            UpdateToolButtonsCanExecute();
        }
    }

    public string? SearchText
    {
        get => _searchText;
        set
        {
            // Setting the same text again does nothing: no refilter and no call to the draft hook.
            if (!SetProperty(ref _searchText, value))
            {
                return;
            }

            // A local filter waits for enough characters; clearing the text shows every row again.
            var length = SearchLength(value ?? string.Empty);
            // Example with ValidSearchLength 3: typing 'ab' leaves the current filter in place,
            // 'abc' filters, and deleting back to '' or '   ' gives length 0 and shows every row
            // again.
            if (UsesLocalSearchFilter && (length == 0 || length >= ValidSearchLength))
            {
                FilterApps();
            }
            // Called on every change, including text too short to filter, so a derived class sees
            // each draft.
            OnDraftSearchTextChanged();
        }
    }

    public bool IsRefreshing
    {
        get => _isRefreshing;
        set
        {
            // IsBusy is recomputed from both flags, so clearing one while the other is still set
            // keeps the list busy.
            if (SetProperty(ref _isRefreshing, value))
            {
                SetIsBusy();
                OnRefreshingChanged();
            }
        }
    }

    public bool IsViewRefreshed
    {
        get => _isViewRefreshed;
        protected set => SetProperty(ref _isViewRefreshed, value);
    }

    public bool IsApplyingUpdates
    {
        get => _isApplyingUpdates;
        set
        {
            // Refreshes the commands directly, whereas the refresh flag does this through
            // OnRefreshingChanged.
            if (SetProperty(ref _isApplyingUpdates, value))
            {
                SetIsBusy();
                UpdateToolButtonsCanExecute();
            }
        }
    }

    public bool RestartRequired
    {
        get => _restartRequired;
        set => SetProperty(ref _restartRequired, value);
    }

    /// <summary>The foreground operation this list runs now, if any.</summary>
    public ForegroundOperationSession? CurrentForegroundOperation
    {
        get => _currentForegroundOperation;
        private set
        {
            SetProperty(ref _currentForegroundOperation, value);
            // Cancel follows the session, so it is re-queried on every assignment, including the
            // restore to null.
            CancelCommand.NotifyCanExecuteChanged();
        }
    }

    public int AppsFilteredCount
    {
        get => _appsFilteredCount;
        private set => SetProperty(ref _appsFilteredCount, value);
    }

    public int AppsTotalCount
    {
        get => _appsTotalCount;
        private set => SetProperty(ref _appsTotalCount, value);
    }

    /// <summary>
    /// Also true when Apps is empty; FilterApps raises this change after it recounts.
    /// </summary>
    public virtual bool IsFilterEmpty => AppsFilteredCount == 0;

    public bool CanShowHeaderContextMenu => Apps.Count > 0;

    public virtual bool CanShowRowContextMenu => SelectedApp is not null;

    public virtual bool IsRowSelectionLocked => false;

    /// <summary>
    /// Rows without an installer add 0; the sum is cast to ulong before it is formatted as a file
    /// size.
    /// </summary>
    public virtual string CheckedDownloadFileSize =>
        ((ulong)CheckedApps.Sum(x => x.SoftwareInstaller?.DownloadSize ?? 0)).ToFileSize();

    /// <summary>
    /// For example, 3 checked rows with 12 visible reads '3 / 12'. The second number counts visible
    /// rows, not AppsTotalCount.
    /// </summary>
    public virtual string ToolbarUpdatesText => $"{CheckedApps.Count} / {AppsFilteredCount}";

    #region Overridables

    /// <summary>Shortest search text that filters the local list.</summary>
    protected virtual int ValidSearchLength => 1;

    /// <summary>
    /// Trims first, so '  ab ' counts as 2 and null counts as 0.
    /// </summary>
    protected virtual int SearchLength(string text) => text?.Trim().Length ?? 0;

    /// <summary>
    /// When false, SearchText never refilters and GetFilterAppView keeps every row, which leaves
    /// searching to the derived class.
    /// </summary>
    protected virtual bool UsesLocalSearchFilter => true;

    protected virtual bool AllowsManualSorting => true;

    /// <summary>
    /// False makes CanExportCurrentAppList false, which disables export.
    /// </summary>
    protected virtual bool SupportsExport => true;

    /// <summary>
    /// The name placed in the detail text of the restore point phase.
    /// </summary>
    protected virtual string SystemRestoreDescription => ProductName;

    protected abstract void GetViewSettings();

    /// <summary>Loads the list; runs inside the refresh foreground operation.</summary>
    protected abstract Task RefreshView(CancellationToken ct);

    protected abstract Task<bool> InstallAsync(TItem app, bool silent, CancellationToken ct);

    protected virtual void OnDraftSearchTextChanged()
    {
    }

    /// <summary>
    /// Public and virtual, so an override that still wants the command states refreshed must call
    /// the base.
    /// </summary>
    public virtual void OnRefreshingChanged() => UpdateToolButtonsCanExecute();

    protected virtual void OnCheckedAppsChange()
    {
    }

    /// <summary>Called once the user asked the current operation to stop.</summary>
    protected virtual void OnCancelling()
    {
    }

    /// <summary>Rows whose display name or publisher holds the search text.</summary>
    protected virtual Predicate<object> GetFilterAppView()
    {
        // Read when the predicate is built, so later edits take effect only through a new
        // predicate from FilterApps.
        var search = SearchText?.Trim();
        if (!UsesLocalSearchFilter || string.IsNullOrEmpty(search) || SearchLength(search) < ValidSearchLength)
        {
            // An empty, too short or disabled search keeps every TItem and drops any other object.
            return item => item is TItem;
        }

        // Matches on the same display name used for ordering and operation labels, ignoring case,
        // so 'ZIP' finds 'zip'. A row without an installer can match only by name.
        return item => item is TItem app &&
                       (GetForegroundOperationDisplayName(app).Contains(search, StringComparison.OrdinalIgnoreCase) ||
                        (app.SoftwareInstaller?.Publisher?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false));
    }

    /// <summary>
    /// With byStatus, rows sort by Status first and by name within each status; without it, by name
    /// only. Names compare in the current culture and ignore case.
    /// </summary>
    public virtual List<TItem> GetOrderApps(IEnumerable<TItem> list, bool byStatus) => byStatus
        ? list.OrderBy(x => x.SWStatus.Status).ThenBy(GetForegroundOperationDisplayName, StringComparer.CurrentCultureIgnoreCase).ToList()
        : list.OrderBy(GetForegroundOperationDisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>
    /// The base count is every row in Apps, whether the filter shows it or not.
    /// </summary>
    protected virtual int CalculateAppsTotalCount() => Apps.Count;

    /// <summary>
    /// Collects every checked row in Apps, including rows the filter hides.
    /// </summary>
    protected virtual List<TItem> CollectCheckedItems() => Apps.Where(x => x.IsChecked).ToList();

    protected virtual void ToggleChecked()
    {
        if (SelectedApp is null) return;
        SelectedApp.IsChecked = !SelectedApp.IsChecked;
        RefreshCheckedItems();
    }

    protected virtual void ClearChecked()
    {
        // ToList takes a snapshot of the checked rows before any IsChecked changes, so the loop
        // does not enumerate state it is altering. Hidden rows are unchecked too.
        foreach (var app in Apps.Where(x => x.IsChecked).ToList())
        {
            app.IsChecked = false;
        }
        RefreshCheckedItems();
    }

    protected virtual void OnCheckAllApps()
    {
        // Only visible rows are checked; hidden rows keep their state, yet any hidden row already
        // checked still counts in CheckedApps.
        foreach (var app in GetFilteredItems())
        {
            app.IsChecked = true;
        }
        RefreshCheckedItems();
    }

    protected virtual void OnInvertCheckedApps()
    {
        foreach (var app in GetFilteredItems())
        {
            // Hidden rows keep their state. For example, visible row A checked and B unchecked
            // become A unchecked and B checked.
            app.IsChecked = !app.IsChecked;
        }
        RefreshCheckedItems();
    }

    public virtual void RefreshCheckedItems()
    {
        // Runs on the UI thread, since CheckedApps and the commands are bound there.
        WpfHelper.Invoke(() =>
        {
            // Rebuilt before the hook and the notifications so that all of them read the new list.
            CheckedApps = CollectCheckedItems();
            OnCheckedAppsChange();
            OnPropertyChanged(nameof(CheckedDownloadFileSize));
            OnPropertyChanged(nameof(ToolbarUpdatesText));
            UpdateToolButtonsCanExecute();
        });
    }

    public virtual void UpdateToolButtonsCanExecute()
    {
        // Each CanExecute reads IsBusy, the selection, the checked rows or the session, so all of
        // them are re-queried after any of these changes.
        WpfHelper.Invoke(() =>
        {
            RefreshViewCommand.NotifyCanExecuteChanged();
            CancelCommand.NotifyCanExecuteChanged();
            ApplyUpdatesCommand.NotifyCanExecuteChanged();
            ApplySingleUpdateCommand.NotifyCanExecuteChanged();
            DownloadSingleAppCommand.NotifyCanExecuteChanged();
            ExportAppsListCommand.NotifyCanExecuteChanged();
            ClearCheckedCommand.NotifyCanExecuteChanged();
            CheckAllAppsCommand.NotifyCanExecuteChanged();
            InvertCheckedAppsCommand.NotifyCanExecuteChanged();
            ToggleCheckedCommand.NotifyCanExecuteChanged();
            // The main window's tool buttons follow the pages' busy state.
            Messenger.Send(new Messaging.MainViewMessage(this, Messaging.MainViewMessageIds.UpdateToolButtonsCanExecute));
        });
    }

    /// <summary>
    /// Lets rows publish status through this list's presenter.
    /// </summary>
    public void PresentAppRowStatus(StatusPresentationEvent presentation) => PresentStatus(presentation);

    /// <summary>
    /// Shows the row's update status from its installer, on the UI thread.
    /// </summary>
    public virtual void Post_UpdateInstallStatus(TItem app, UpdateRefreshReason? reason = null)
    {
        // Only rows that implement IUpdateSWInstallerViewModel are updated; all others are left as
        // they are.
        if (app is IUpdateSWInstallerViewModel row)
            WpfHelper.Invoke(row.SetAppUpdateStatus, DispatcherPriority.Background);
    }

    /// <summary>
    /// The id is the runtime type's name plus '.Refresh', so each derived list gets its own id.
    /// </summary>
    protected virtual ForegroundOperationDefinition CreateRefreshOperationDefinition() => new(
        GetType().Name + ".Refresh",
        ForegroundOperationIntent.Scan,
        Loc.Get("Status.Refreshing"),
        Loc.Get("Status.RefreshCompleted"),
        Loc.Get("Status.Cancelled"),
        Loc.Get("Common.ErrorOccured"),
        FailureExpectation.ExpectedExternalOutcome);

    /// <summary>The rows an apply of the checked rows works on; sets AppsToUpdate.</summary>
    protected virtual IReadOnlyList<TItem> GetApplyOperationItems()
    {
        // Checked rows without an installer are dropped; for example, 5 checked rows with 2
        // lacking an installer give 3 items.
        AppsToUpdate = CheckedApps.Where(x => x.SoftwareInstaller is not null).ToList();
        return AppsToUpdate;
    }

    /// <summary>What applying the checked apps does once they are downloaded.</summary>
    protected virtual ForegroundOperationIntent ApplyIntent => ForegroundOperationIntent.Install;

    /// <summary>
    /// The intent is ApplyIntent only when InstallAfterDownload is set, otherwise Download. Each
    /// item's id is passed to the runner.
    /// </summary>
    protected virtual ForegroundOperationDefinition CreateApplyOperationDefinition(IReadOnlyList<TItem> items) => new(
        GetType().Name + ".Apply",
        Settings.InstallAfterDownload ? ApplyIntent : ForegroundOperationIntent.Download,
        Loc.Get("Status.ApplyingApplicationsFormat", items.Count),
        Loc.Get("Status.ApplyingApplicationsCompletedFormat", items.Count),
        Loc.Get("Status.ApplyingApplicationsCancelled"),
        Loc.Get("Common.ErrorOccured"),
        FailureExpectation.ExpectedExternalOutcome,
        itemIds: items.Select(GetForegroundOperationItemId));

    /// <summary>
    /// downloadOnly forces Download even when InstallAfterDownload is set.
    /// </summary>
    protected virtual ForegroundOperationDefinition CreateSingleApplyOperationDefinition(TItem item, bool downloadOnly = false) => new(
        GetType().Name + ".ApplySingle",
        Settings.InstallAfterDownload && !downloadOnly ? ApplyIntent : ForegroundOperationIntent.Download,
        Loc.Get("Status.ApplyingAppFormat", GetForegroundOperationDisplayName(item)),
        Loc.Get("Status.ApplyingApplicationsCompletedFormat", 1),
        Loc.Get("Status.ApplyingApplicationsCancelled"),
        Loc.Get("Common.ErrorOccured"),
        FailureExpectation.ExpectedExternalOutcome,
        itemIds: [GetForegroundOperationItemId(item)]);

    /// <summary>Applies AppsToUpdate; runs inside the apply foreground operation.</summary>
    protected abstract Task ApplyUpdatesAsync(bool silent, CancellationToken ct, bool autoApplyAllUpdates = false);

    /// <summary>Applies one row; runs inside its foreground operation.</summary>
    protected abstract Task ApplySingleUpdateAsync(TItem item, bool silent, CancellationToken ct);

    /// <summary>
    /// Orders by display name with the default string comparer, so case counts here, unlike in
    /// GetOrderApps.
    /// </summary>
    protected virtual void ExportListToCsv(IEnumerable<TItem> list, string fileName, bool append) =>
        list.OrderBy(GetForegroundOperationDisplayName).Cast<object>().ExportListToCsv(fileName, append);

    /// <summary>
    /// Only rows that are ILocalApp reach the Excel file; other rows are not written.
    /// </summary>
    protected virtual void ExportListToExcel(IEnumerable<TItem> list, string fileName) =>
        list.OfType<ILocalApp>().OrderBy(x => x.DisplayName).ExportListToExcel(fileName);

    protected virtual bool CanExportCurrentAppList() => CanExportCurrentAppList(onlySelected: false);

    /// <summary>
    /// Export needs a list that is not busy and at least one checked row, or at least one visible
    /// row for a full export.
    /// </summary>
    protected bool CanExportCurrentAppList(bool onlySelected) =>
        SupportsExport && !IsBusy && (onlySelected ? CheckedApps.Count > 0 : AppsFilteredCount > 0);

    #endregion Overridables

    #region View

    /// <summary>
    /// Built on the UI thread; returns an empty list when Invoke yields null.
    /// </summary>
    public ICollection<TItem> GetFilteredItems() =>
        WpfHelper.Invoke(() => View.Cast<TItem>().ToList()) ?? [];

    /// <summary>Applies the current filter again and recounts the visible rows.</summary>
    public void FilterApps()
    {
        WpfHelper.Invoke(() =>
        {
            // Assigning a new predicate makes the view re-evaluate the rows against the current
            // SearchText.
            View.Filter = GetFilterAppView();
            // Counts by enumerating the view, so the number reflects the filter only.
            AppsFilteredCount = View.Cast<object>().Count();
            OnPropertyChanged(nameof(IsFilterEmpty));
        });
    }

    public void RecalculateAppsTotalCount() => AppsTotalCount = CalculateAppsTotalCount();

    /// <summary>
    /// Swaps the rows in one reset; the grid hears of it before and after, with how its viewport
    /// should behave.
    /// </summary>
    protected void ReplaceVisibleApps(List<TItem> apps, AppsViewportDisposition viewport)
    {
        WpfHelper.Invoke(() =>
        {
            var args = new AppsPresentationResetEventArgs(viewport);
            PresentationResetting?.Invoke(this, args);
            try
            {
                Apps.ReplaceAllAndNotify(apps);
                // Refiltered and recounted inside the reset, so PresentationResetCompleted
                // listeners see the final counts.
                FilterApps();
                RecalculateAppsTotalCount();
                OnPropertyChanged(nameof(CanShowHeaderContextMenu));
            }
            finally
            {
                PresentationResetCompleted?.Invoke(this, args);
            }
        });
    }

    /// <summary>
    /// Puts the rows in the list, ordered by status when asked; selectFirst selects the first row.
    /// </summary>
    protected void SetApps(
        List<TItem> apps,
        bool sortByStatus,
        bool selectFirst = false,
        AppsViewportDisposition viewport = AppsViewportDisposition.ResetToOrigin)
    {
        // Ordered before the swap, so the new rows appear sorted at once.
        ReplaceVisibleApps(GetOrderApps(apps, sortByStatus), viewport);
        if (selectFirst)
        {
            // Runs after the swap on the new rows; an empty list leaves the selection null.
            SelectedApp = Apps.FirstOrDefault();
        }
        // Checked rows are collected from the new items, so CheckedApps drops any row that left
        // the list.
        RefreshCheckedItems();
    }

    protected void OnSortAppsByStatus(
        DispatcherPriority priority = DispatcherPriority.Normal,
        AppsViewportDisposition viewport = AppsViewportDisposition.Preserve)
    {
        // Sorts a snapshot of the current rows by status and swaps it back in; the viewport is
        // kept by default.
        WpfHelper.Invoke(() => ReplaceVisibleApps(GetOrderApps(Apps.ToList(), true), viewport), priority);
    }

    /// <summary>The sort after an operation changed statuses, when the user wants it.</summary>
    protected void OnAutomaticOperationStatusSort(DispatcherPriority priority)
    {
        if (Settings.AutoSortAppsByUpdates)
        {
            OnSortAppsByStatus(priority, AppsViewportDisposition.Preserve);
        }
    }

    protected void RaiseAppChanged() => OnAppChanged?.Invoke(this, EventArgs.Empty);

    #endregion View

    #region Foreground operations

    /// <summary>
    /// Runs the body as a foreground operation of this list; CurrentForegroundOperation names the
    /// session while it runs.
    /// </summary>
    protected async Task<ForegroundOperationResult> RunForegroundOperationAsync(
        ForegroundOperationDefinition definition,
        Func<ForegroundOperationSession, CancellationToken, Task> body,
        CancellationToken internalCancellation = default)
    {
        if (_foregroundOperationRunner is null)
        {
            throw new InvalidOperationException("This view model has no foreground operation runner.");
        }

        // Kept so that a nested run restores the outer session rather than null when it ends.
        var previous = CurrentForegroundOperation;
        try
        {
            // The runner reports its session through the callback, which sets
            // CurrentForegroundOperation on the UI thread so Cancel can become enabled.
            return await _foregroundOperationRunner.RunAsync(
                definition,
                body,
                session => WpfHelper.Invoke(() => CurrentForegroundOperation = session),
                internalCancellation);
        }
        finally
        {
            // Restored even when the body throws or is cancelled, and the commands are then
            // re-queried.
            WpfHelper.Invoke(() => CurrentForegroundOperation = previous);
            UpdateToolButtonsCanExecute();
        }
    }

    /// <summary>
    /// Uses a non-empty AppKey when there is one; an empty Guid, or a row that is not
    /// IUpdateSWInstaller, falls back to AppLogIdentity.
    /// </summary>
    public string GetForegroundOperationItemId(TItem item) =>
        item is IUpdateSWInstaller { AppKey: var key } && key != Guid.Empty
            ? key.ToString()
            : item.AppLogIdentity;

    /// <summary>
    /// Takes the first non-null of the updater's name, the installer's name and the log identity.
    /// </summary>
    public string GetForegroundOperationDisplayName(TItem item) =>
        (item as IUpdateSWInstaller)?.AppDisplayName ??
        item.SoftwareInstaller?.AppDisplayName ??
        item.AppLogIdentity;

    /// <summary>
    /// The local version is empty for rows that are not ILocalApp; the installer fields are null
    /// when a row has no installer.
    /// </summary>
    protected FailurePackageContext CreateDiagnosticPackageContext(TItem item) => new(
        GetForegroundOperationItemId(item),
        GetForegroundOperationDisplayName(item),
        (item as ILocalApp)?.DisplayVersion ?? string.Empty,
        item.SoftwareInstaller?.AppDisplayVersion,
        item.SoftwareInstaller?.InstallerType.ToString(),
        Array.Empty<string>());

    /// <summary>
    /// Refreshes the list as a foreground operation. acknowledgeTerminalOperations first clears the
    /// finished-operation state rows still show.
    /// </summary>
    public async Task RequestRefreshAsync(bool acknowledgeTerminalOperations)
    {
        // Ignored while either operation runs, so two refreshes cannot overlap.
        if (IsRefreshing || IsApplyingUpdates) return;

        if (acknowledgeTerminalOperations)
        {
            // Only rows in one of these end states are reset; rows still in progress keep their
            // state.
            foreach (var app in Apps.Where(x => x.SWStatus.OperationState is AppOperationState.Completed or
                         AppOperationState.Cancelled or AppOperationState.NotCompleted or
                         AppOperationState.Warning or AppOperationState.Error))
            {
                app.SWStatus.SetOperation(AppOperationState.None);
            }
        }

        var result = await RunForegroundOperationAsync(CreateRefreshOperationDefinition(), async (_, ct) =>
        {
            // Set inside the body, so IsBusy covers only the time the runner actually runs it.
            IsRefreshing = true;
            try
            {
                await RefreshView(ct);
                // Set only when RefreshView returns without throwing.
                IsViewRefreshed = true;
            }
            finally
            {
                IsRefreshing = false;
            }
        });

        if (result.Outcome == ForegroundOperationOutcome.Completed)
        {
            OnRefreshCompleted?.Invoke(this, EventArgs.Empty);
        }
    }

    private async Task ApplyCheckedAsync(bool silent)
    {
        // Also sets AppsToUpdate, which ApplyUpdatesAsync reads.
        var items = GetApplyOperationItems();
        // When no checked row has an installer, no operation starts and the busy state is
        // untouched.
        if (items.Count == 0) return;

        // Set before the run, so the commands are disabled while the runner starts.
        IsApplyingUpdates = true;
        try
        {
            await RunForegroundOperationAsync(
                CreateApplyOperationDefinition(items),
                (_, ct) => ApplyUpdatesAsync(silent, ct));
        }
        finally
        {
            // Cleared, and CheckedApps rebuilt, whatever the outcome.
            IsApplyingUpdates = false;
            RefreshCheckedItems();
        }
    }

    private async Task ApplySelectedAsync(bool silent, bool downloadOnly = false)
    {
        if (SelectedApp is not { } app) return;

        // The one row becomes AppsToUpdate, so code that reads that list sees only this app.
        AppsToUpdate = [app];
        IsApplyingUpdates = true;
        try
        {
            await RunForegroundOperationAsync(
                CreateSingleApplyOperationDefinition(app, downloadOnly),
                (_, ct) => ApplySingleUpdateAsync(app, silent, ct));
        }
        finally
        {
            IsApplyingUpdates = false;
            RefreshCheckedItems();
        }
    }

    /// <summary>
    /// The batch's restore point, when the user wants one: administrator access is resolved once,
    /// then the point is made. An automatic run (hasRetainedHostAsync given) never prompts and goes
    /// on without one when no host is kept. A machine that can't make one doesn't stop the batch.
    /// </summary>
    internal async Task<AppBatchStageResult> StartSystemRestorePointAsync(
        Func<CancellationToken, Task<AdministratorAccessResolution>> resolveAdministratorAccessAsync,
        Func<AdministratorAccessResolution, CancellationToken, Task<PrivilegedExecutionResult>> createRestorePointAsync,
        CancellationToken ct,
        Func<CancellationToken, Task<bool>>? hasRetainedHostAsync)
    {
        // Skipped, and the batch goes on, when the user doesn't want a restore point or the build
        // is portable.
        if (!Settings.CreateSystemRestorePoint || ClientBuildIdentity.IsPortable)
        {
            return AppBatchStageResult.Completed;
        }

        if (hasRetainedHostAsync is not null && !await hasRetainedHostAsync(ct))
        {
            Logger.LogInformation("No restore point for the automatic run: administrator access is not available.");
            return AppBatchStageResult.Completed;
        }

        // Reported only when a session is current; the detail text names SystemRestoreDescription.
        CurrentForegroundOperation?.ReportPhase(
            Loc.Get("Status.CreatingRestorePoint"),
            $"Creating the system restore point '{SystemRestoreDescription}'.");
        var access = await resolveAdministratorAccessAsync(ct);
        // Declining administrator access cancels the batch, unlike a missing host in an automatic
        // run.
        if (access.Cancelled)
        {
            return AppBatchStageResult.UserCancelled(new OperationCanceledException("Administrator access was declined."));
        }

        var result = await createRestorePointAsync(access, ct);
        // Cancelled or declined elevation stops the batch as a user cancellation; Unavailable or
        // Unsupported only logs a warning and goes on; any other outcome fails the batch.
        switch (result.Outcome)
        {
            case PrivilegedExecutionOutcome.Succeeded:
                return AppBatchStageResult.Completed;
            case PrivilegedExecutionOutcome.Cancelled:
            case PrivilegedExecutionOutcome.ElevationDeclined:
                return AppBatchStageResult.UserCancelled(new OperationCanceledException("The system restore point was cancelled."));
            case PrivilegedExecutionOutcome.Unavailable:
            case PrivilegedExecutionOutcome.Unsupported:
                Logger.LogWarning("No system restore point: {Outcome} {Error}", result.Outcome, result.Error);
                return AppBatchStageResult.Completed;
            default:
                return AppBatchStageResult.Failed(
                    new InvalidOperationException($"The system restore point was not created: {result.Outcome} {result.Error}"),
                    FailureExpectation.ExpectedExternalOutcome);
        }
    }

    /// <summary>
    /// IsBusy is true while either a refresh or an apply runs.
    /// </summary>
    private void SetIsBusy() => IsBusy = IsRefreshing || IsApplyingUpdates;

    #endregion Foreground operations

    #region Commands

    private RelayCommand? _toggleCheckedCommand;
    /// <summary>
    /// Each command is created on first read and then kept, so NotifyCanExecuteChanged reaches the
    /// instance the UI bound to.
    /// </summary>
    public RelayCommand ToggleCheckedCommand => _toggleCheckedCommand ??= new(ToggleChecked, () => SelectedApp is not null && !IsRowSelectionLocked);

    private RelayCommand? _clearCheckedCommand;
    public RelayCommand ClearCheckedCommand => _clearCheckedCommand ??= new(ClearChecked, () => !IsRowSelectionLocked);

    private RelayCommand? _checkAllAppsCommand;
    public RelayCommand CheckAllAppsCommand => _checkAllAppsCommand ??= new(OnCheckAllApps, () => !IsRowSelectionLocked);

    private RelayCommand? _invertCheckedAppsCommand;
    public RelayCommand InvertCheckedAppsCommand => _invertCheckedAppsCommand ??= new(OnInvertCheckedApps, () => !IsRowSelectionLocked);

    /// <summary>Copies the named property of the selected row to the clipboard.</summary>
    private RelayCommand<string>? _copySelectedAppValueCommand;
    public RelayCommand<string> CopySelectedAppValueCommand => _copySelectedAppValueCommand ??= new(propertyName =>
    {
        // Looks up a public instance property of the row's runtime type by name; a missing
        // property or a null or empty value copies nothing.
        var value = SelectedApp?.GetType()
            .GetProperty(propertyName!, BindingFlags.Public | BindingFlags.Instance)?
            .GetValue(SelectedApp)?.ToString();
        if (!string.IsNullOrEmpty(value))
        {
            Clipboard.SetText(value);
        }
    }, propertyName => SelectedApp is not null && !string.IsNullOrEmpty(propertyName));

    private RelayCommand? _refreshViewCommand;
    /// <summary>
    /// The refresh task is discarded; RequestRefreshAsync also ignores the request while an
    /// operation runs.
    /// </summary>
    public RelayCommand RefreshViewCommand => _refreshViewCommand ??= new(
        () => _ = RequestRefreshAsync(false),
        () => !IsBusy);

    private RelayCommand? _cancelCommand;
    public RelayCommand CancelCommand => _cancelCommand ??= new(() =>
    {
        // OnCancelling runs only when the session accepted the request.
        if (CurrentForegroundOperation?.RequestUserCancellation() == true)
        {
            OnCancelling();
        }
    }, () => CurrentForegroundOperation?.CanRequestUserCancellation == true);

    private RelayCommand<bool>? _applyUpdatesCommand;
    /// <summary>
    /// The parameter selects silent mode; the command is disabled while busy or when nothing is
    /// checked.
    /// </summary>
    public RelayCommand<bool> ApplyUpdatesCommand => _applyUpdatesCommand ??= new(
        silent => _ = ApplyCheckedAsync(silent),
        _ => !IsBusy && CheckedApps.Count > 0);

    private RelayCommand<bool>? _applySingleUpdateCommand;
    public RelayCommand<bool> ApplySingleUpdateCommand => _applySingleUpdateCommand ??= new(
        silent => _ = ApplySelectedAsync(silent),
        _ => !IsBusy && SelectedApp?.SoftwareInstaller is not null);

    /// <summary>The selected row, downloaded only, with the user's visible (non-silent) flow.</summary>
    private RelayCommand? _downloadSingleAppCommand;
    public RelayCommand DownloadSingleAppCommand => _downloadSingleAppCommand ??= new(
        () => _ = ApplySelectedAsync(false, downloadOnly: true),
        () => !IsBusy && SelectedApp?.SoftwareInstaller is not null);

    /// <summary>
    /// Saves the visible rows (or only the checked ones) to a CSV or Excel file the user picks.
    /// </summary>
    private RelayCommand<bool>? _exportAppsListCommand;
    public RelayCommand<bool> ExportAppsListCommand => _exportAppsListCommand ??= new(onlySelected =>
    {
        try
        {
            // The last exported file supplies the dialog's file name and folder; without one, the
            // product name is used.
            var lastFile = Settings.AppViewSettings.LastExportFile;
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "CSV (*.csv)|*.csv|Excel (*.xlsx)|*.xlsx",
                FileName = string.IsNullOrEmpty(lastFile) ? ProductName : Path.GetFileName(lastFile),
                InitialDirectory = string.IsNullOrEmpty(lastFile) ? string.Empty : Path.GetDirectoryName(lastFile) ?? string.Empty
            };
            if (dialog.ShowDialog() != true) return;

            // A full export takes the visible rows in view order, which the exporter then sorts.
            var list = onlySelected ? (IEnumerable<TItem>)CheckedApps : GetFilteredItems();
            // The extension decides the format: anything other than .xlsx, in any case, is written
            // as CSV, replacing the file rather than appending.
            if (string.Equals(Path.GetExtension(dialog.FileName), ".xlsx", StringComparison.OrdinalIgnoreCase))
            {
                ExportListToExcel(list, dialog.FileName);
            }
            else
            {
                ExportListToCsv(list, dialog.FileName, append: false);
            }
            // Stored only after the write succeeds, since an exception skips straight to the
            // catch.
            Settings.AppViewSettings.LastExportFile = dialog.FileName;
        }
        catch (Exception ex)
        {
            // Failures are logged and shown as an error status carrying the occurrence id, instead
            // of escaping the command.
            var occurrence = FailureOccurrence.For(ex);
            Logger.LogError(ex, "Exporting the app list failed.");
            PublishStatus(StatusFieldChange.Set(Loc.Get("Common.ErrorOccured")), StatusFieldChange.Preserve,
                StatusPresentationTone.Error, occurrenceId: occurrence.Id);
        }
    }, onlySelected => CanExportCurrentAppList(onlySelected));

    #endregion Commands

    #region Dispose

    /// <summary>Stops listening to messages and disposes the rows still in the list.</summary>
    protected virtual void Dispose(bool disposing)
    {
        // With disposing false, nothing is released.
        if (!disposing) return;

        Messenger.UnregisterAll(this);
        // Disposes a snapshot of the rows, so clearing Apps afterwards does not affect the loop.
        foreach (var app in Apps.ToList())
        {
            (app as IDisposable)?.Dispose();
        }
        // Cleared on the UI thread, because the collection is bound.
        WpfHelper.Invoke(Apps.Clear);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    #endregion Dispose
}
