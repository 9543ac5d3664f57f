/*
 * Runs a paged, server-side browse of catalog apps and downloads or installs the rows a user
 * checks. The filters build a draft BrowseAppliedQuery. StartRequest records each request as the
 * single _inflight BrowseQueryRequest. RunRequestAsync commits its page into the
 * BrowseResultSession window only while that request is still current, judged by reference and by
 * the window generation. Replace requests reset the window, while Next and Earlier requests extend
 * it at either end; rows the session drops are unhooked and disposed after PublishVisibleRows has
 * republished Apps. Checked rows feed the apply paths, which run a download stage and, when
 * installing, a prepare and apply stage through AppBatchPipeline under a foreground operation
 * session, while imports turn a .csv or .xlsx list into retained, checked rows.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Buffers;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using ZalnoRia.Core;
using ZalnoRia.Core.WPF.Helpers;
using ZalnoRia.InstalledApps.Models;
using Microsoft.Extensions.Logging;
using FENDANIA.App.Models;
using FENDANIA.App.UI.Diagnostics;
using FENDANIA.App.UI.Logging;
using FENDANIA.App.UI.Messaging;
using FENDANIA.App.UI.Operations;
using FENDANIA.App.UI.Presentation;
using FENDANIA.App.UI.Services;
using ZalnoRia.Core.WPF.Localization;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1;
using FENDANIA.PrivilegedOperations;
using static ZalnoRia.Core.GenericExtensions;

namespace FENDANIA.App.UI.ViewModels;

public sealed partial class BrowseAppsViewModel
    : SWAppsViewModelBase<SWPackageViewModel>, IBrowseAppsViewModel
{
    private readonly IAppPackageApplyService _applyService;
    private readonly BrowseResultSession _session;
    private readonly BrowseEarlierResultsRow _earlierResultsRow;
    /// <summary>
    /// The query whose results the window shows. It is set when a Replace request commits or fails,
    /// and it is the query that Next and Earlier pages are fetched for.
    /// </summary>
    private BrowseAppliedQuery? _appliedQuery;
    /// <summary>
    /// The one request allowed to be outstanding. Each new request overwrites it, and
    /// RunRequestAsync compares against it by reference to decide whether a response still counts.
    /// </summary>
    private BrowseQueryRequest? _inflight;
    /// <summary>
    /// Incremented whenever the window is reset, by a new Replace request or by ClearResultWindow.
    /// Each request carries the value current when it started, and IsCurrentRequest checks that
    /// value as well.
    /// </summary>
    private int _windowGeneration;
    /// <summary>
    /// Nesting counter. While it is above zero, RefreshCheckedItems returns without reconciling, so
    /// a bulk change of many checkboxes leads to one refresh at the end instead of one per row.
    /// </summary>
    private int _selectionDeferral;
    /// <summary>
    /// Guards Dispose so the row cleanup runs at most once.
    /// </summary>
    private bool _isDisposed;
    private IBrowseImportPresenter? _importPresenter;

    /// <summary>
    /// Search text shorter than this, counted by SearchLength, disables the Search command. Zero
    /// length is allowed and means no text filter.
    /// </summary>
    protected override int ValidSearchLength => 3;

    /// <summary>
    /// Only leading whitespace is trimmed, so trailing spaces count. For example, '  ab' gives 2
    /// and is too short, while 'ab ' gives 3 and passes; null gives 0, the same as an empty search.
    /// </summary>
    protected override int SearchLength(string text) => text?.TrimStart().Length ?? 0;

    /// <summary>
    /// Matching happens on the server, so the base class must not apply a local text predicate.
    /// Manual sorting and export are off as well, because GetOrderApps always returns the session's
    /// composition.
    /// </summary>
    protected override bool UsesLocalSearchFilter => false;

    protected override bool AllowsManualSorting => false;

    protected override bool SupportsExport => false;

    public IInstalledAppsViewModel InstalledAppsVM { get; }

    public IPortableAppsViewModel PortableAppsVM { get; }

    /// <summary>
    /// Recomputed in OnCheckedAppsChange as the checked rows that have an installer; the empty
    /// starting list has capacity 0.
    /// </summary>
    public List<SWPackageViewModel> CheckedAppsToInstall { get; private set; } = new(0);

    public BrowseAppsViewModel(
        ILoggerFactory logger, 
        global::FENDANIA.App.Models.SettingsModel settings, 
        SWInstallsCacheService swInstallsCache,
        IAppPackageFetchService fetchService,
        IAppPackageApplyService applyService,
        IInstalledAppsViewModel installedAppsVM,
        IPortableAppsViewModel portableAppsVM,
        IForegroundOperationRunner foregroundOperationRunner,
        IStatusPresenter? statusPresenter = null,
        IBrowseImportPresenter? importPresenter = null
        ) :
        base(
            fetchService,
            logger.CreateLogger<BrowseAppsViewModel>(),
            settings,
            swInstallsCache,
            foregroundOperationRunner,
            statusPresenter)
    {
        _applyService = applyService;
        _importPresenter = importPresenter;

        Logger.LogDebug("Initializing BrowseAppsViewModel");
        // The earlier-results row is created once and reused for the life of the view model. It is
        // attached to this host and handed to the session, whose Compose output can include it;
        // that is why OnInvertCheckedApps filters it out.
        _earlierResultsRow = new BrowseEarlierResultsRow(
            settings,
            swInstallsCache.Capabilities);
        _earlierResultsRow.AttachHost(this);
        _session = new BrowseResultSession(_earlierResultsRow);
        ViewSettings = settings.AppViewSettings.BrowseAppsSettings;
        InstalledAppsVM = installedAppsVM;
        PortableAppsVM = portableAppsVM;
        // Both app lists notify this view model after a refresh or a change, so that visible rows
        // re-resolve their installed state. SetAppsIsInstalled receives false for the installed
        // list and true for the portable list.
        InstalledAppsVM.OnRefreshCompleted += OnInstalledAppsRefreshCompleted;
        PortableAppsVM.OnRefreshCompleted += OnPortableAppsRefreshCompleted;
        InstalledAppsVM.OnAppChanged += InstalledAppsOnAppChanged;
        PortableAppsVM.OnAppChanged += PortableAppsOnAppChanged;

        // Writes the backing field through SetProperty instead of the property setter. This keeps
        // the saved LicenseType in the view settings from being overwritten and keeps
        // OnDraftChanged from running during construction.
        SetProperty(ref _selectedLicenseTypeId, LicenseTypeEnum.All);
        LicenseTypes = GetLicenseTypes();
        GetViewSettings();

        // Package messages are broadcast to all recipients, so HandleSWPackageMessage drops those
        // whose row has another host. The static lambda captures nothing; the recipient arrives as
        // r.
        Messenger.Register<BrowseAppsViewModel, SWPackageViewModelEvent>(this, static (r, m) => r.HandleSWPackageMessage(m));
        Logger.LogDebug("Initializing BrowseAppsViewModel OK");
    }

    /// <summary>
    /// Logs the exception under a failure occurrence id with the action name. Only when no
    /// foreground operation is running does it also publish a generic error status carrying the
    /// same id; during an operation nothing is published here.
    /// </summary>
    private void PresentUnexpectedFailure(Exception exception, string action)
    {
        var occurrence = FailureOccurrence.For(exception);
        OccurrenceLogger.TryLogOccurrence(
            Logger,
            occurrence,
            LogLevel.Error,
            QuickInstallerEventIds.UnexpectedProductFailure,
            exception,
            "Browse Apps action failed. Action={Action}.",
            action);

        if (CurrentForegroundOperation is null)
        {
            StatusPresenter.Publish(new StatusPresentationEvent(
                occurrence.Id,
                nameof(BrowseAppsViewModel),
                StatusFieldChange.Set(Loc.Get("Common.ErrorOccured")),
                StatusFieldChange.Clear,
                StatusPresentationTone.Error));
        }
    }

    /// <summary>
    /// Handles only rows hosted by this view model. A new installer choice re-resolves the row's
    /// installed state, a checkbox change refreshes the selection, and a restart flag is copied to
    /// this view model; other event names fall through unhandled.
    /// </summary>
    private  void HandleSWPackageMessage(SWPackageViewModelEvent e)
    {
        if (e.ViewModel.Host != this) { return; }

        switch (e.EventName)
        {
            case SWPackageEvents.SelectedInstall:
                SetIsInstalled(e.ViewModel);
                break;
            case SWPackageEvents.Checked:
                this.RefreshCheckedItems();
                break;
            case SWPackageEvents.RestartRequired:
                RestartRequired = e.ViewModel.RestartRequired;
                break;
        }
    }

    public BrowseAppsViewSettings ViewSettings { get; }

    /// <summary>
    /// Restores the saved filters through WpfHelper.Invoke at Normal dispatcher priority. Backing
    /// fields are written directly, so the setters neither write the values back to the view
    /// settings nor raise draft notifications.
    /// </summary>
    protected override void GetViewSettings()
    {
        WpfHelper.Invoke(() =>
        {
            SearchText = ViewSettings.SearchText;
            // The saved search text is consumed once: after it has been copied into SearchText it
            // is cleared, so a later call restores an empty box.
            ViewSettings.SearchText = string.Empty;

            // A stored LicenseType of 0 or less leaves the current selection, which is All after
            // construction.
            if (ViewSettings.LicenseType > 0)
            {
                SetProperty(ref _selectedLicenseTypeId, (LicenseTypeEnum)ViewSettings.LicenseType);
            }

            SetProperty(ref _selectedCategoryFilter, ViewSettings.SelectedCategoryFilter);
            SetProperty(ref _selectedInstallTypeFilter, ViewSettings.SelectedInstallTypeFilter);
        }, DispatcherPriority.Normal);
    }

    private int _selectedCategoryFilter = 0;
    /// <summary>
    /// Zero is the All Categories sentinel read by SearchAllCategories. The setter saves the value
    /// and refreshes the draft-dependent flags and the Search command; results change only when a
    /// search is submitted.
    /// </summary>
    public int SelectedCategoryFilter
    {
        get => _selectedCategoryFilter;
        set
        {
            SetProperty(ref _selectedCategoryFilter, value);
            ViewSettings.SelectedCategoryFilter = _selectedCategoryFilter;
            OnDraftChanged();
        }
    }

    private int _selectedInstallTypeFilter = 0;
    /// <summary>
    /// The value is saved to the view settings and becomes the InstallType of the next captured
    /// draft. Like the other filters, it does not start a search.
    /// </summary>
    public int SelectedInstallTypeFilter
    {
        get => _selectedInstallTypeFilter;
        set
        {
            SetProperty(ref _selectedInstallTypeFilter, value);
            ViewSettings.SelectedInstallTypeFilter = _selectedInstallTypeFilter;
            OnDraftChanged();
        }
    }

    /// <summary>
    /// Zero is the explicit All Categories sentinel.
    /// </summary>
    private bool SearchAllCategories => SelectedCategoryFilter == 0;

    /// <summary>
    /// Returns a new list in display order with All first. The constructor calls it once to fill
    /// LicenseTypes.
    /// </summary>
    private static List<SWLicenseType> GetLicenseTypes()
    {
        List<SWLicenseType> list =
            [
                new SWLicenseType
                {
                    Description = "All",
                    LicenseTypeId = LicenseTypeEnum.All,
                    Name = "All"
                },
                 new SWLicenseType
                {
                    Description = "Free",
                    LicenseTypeId = LicenseTypeEnum.Freeware,
                    Name = "Free"
                },
                 new SWLicenseType
                {
                    Description = "Trial",
                    LicenseTypeId = LicenseTypeEnum.Trial,
                    Name = "Trial"
                },
                  new SWLicenseType
                {
                    Description = "Paid",
                    LicenseTypeId = LicenseTypeEnum.Paid,
                    Name = "Paid"
                }
                  ];
        return list;
    }

    private List<SWLicenseType> _licenseTypes = new(0);
    public List<SWLicenseType> LicenseTypes
    {
        get => _licenseTypes;
        set
        {
            SetProperty(ref _licenseTypes, value);
        }
    }

    private LicenseTypeEnum _selectedLicenseTypeId = LicenseTypeEnum.All;
    /// <summary>
    /// The enum is stored in the view settings as a short. GetViewSettings casts it back only when
    /// the stored value is above zero.
    /// </summary>
    public LicenseTypeEnum SelectedLicenseTypeId
    {
        get => _selectedLicenseTypeId;
        set
        {
            SetProperty(ref _selectedLicenseTypeId, value);
            ViewSettings.LicenseType = (short)value;
            OnDraftChanged();
        }
    }

    protected override void OnDraftSearchTextChanged() => OnDraftChanged();

    /// <summary>
    /// Re-raises the properties that depend on the draft and re-queries Search's CanExecute; it
    /// never starts a search. _searchCommand stays null until SearchCommand is first read, hence
    /// the null-conditional call.
    /// </summary>
    private void OnDraftChanged()
    {
        OnPropertyChanged(nameof(HasPendingEdits));
        OnPropertyChanged(nameof(IsSearchTextTooShort));
        _searchCommand?.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Empty text is not too short, because zero length means no text filter. Only 1 or 2
    /// significant characters make this true and block submission.
    /// </summary>
    public bool IsSearchTextTooShort
    {
        get
        {
            var length = SearchLength(SearchText);
            return length > 0 && length < ValidSearchLength;
        }
    }

    /// <summary>
    /// True only while the draft differs from the submitted search.
    /// </summary>
    public bool HasPendingEdits
    {
        get
        {
            // Returns false before anything has been submitted. The submitted query's
            // SearchDescriptions is overwritten with the current setting, matching what
            // CaptureDraft uses, so toggling ExpandSearchResults alone never shows pending edits.
            var applied = SubmittedQuery;
            return applied is not null &&
                   !CaptureDraft().Equals(applied with { SearchDescriptions = Settings.ExpandSearchResults });
        }
    }

    /// <summary>
    /// A Replace request still in flight counts as submitted even before it commits, so edits are
    /// compared with what is being fetched. Next and Earlier requests leave _appliedQuery as the
    /// reference.
    /// </summary>
    private BrowseAppliedQuery? SubmittedQuery =>
        _inflight?.Kind == BrowseRequestKind.Replace ? _inflight.Query : _appliedQuery;

    /// <summary>
    /// Editing the query, and selecting rows through IsRowSelectionLocked, is blocked while updates
    /// are applied or a list is imported.
    /// </summary>
    public bool CanEditQuery => !IsApplyingUpdates && !IsImporting;

    /// <summary>
    /// Snapshots the current filters. Whitespace-only text is turned into an empty string, so '   '
    /// and '' capture equal drafts, and category ids include subcategories through
    /// SelectedCategoryIds.
    /// </summary>
    private BrowseAppliedQuery CaptureDraft()
    {
        var searchText = SearchLength(SearchText) == 0 ? string.Empty : SearchText;
        return new BrowseAppliedQuery(
            searchText,
            SelectedCategoryIds,
            SearchAllCategories,
            SelectedLicenseTypeId,
            SelectedInstallTypeFilter,
            Settings.ExpandSearchResults);
    }

    /// <summary>
    /// When no category is checked, the first category is checked, so a submitted query carries at
    /// least one category whenever any exist. The resulting ids are then saved to the view
    /// settings.
    /// </summary>
    private void EnsureDefaultCategory()
    {
        if (CheckedCategories.Count == 0 && Categories.Count > 0)
        {
            Categories[0].IsChecked = true;
        }
        ViewSettings.SelectedCategories = SelectedCategoryIds;
    }

    private RelayCommand? _searchCommand;
    /// <summary>
    /// Created lazily on first read. The command does not await the task it starts; request
    /// failures are turned into outcomes and presented inside RunRequestAsync.
    /// </summary>
    public RelayCommand SearchCommand => _searchCommand ??= new RelayCommand(
        () => SubmitSearchAsync(),
        CanSubmitSearch);

    private bool CanSubmitSearch() => CanEditQuery && !IsSearchTextTooShort;

    /// <summary>
    /// CanSubmitSearch is checked again because OnCategorySelect calls this directly. Passing fresh
    /// as false makes a repeat submit of the query already being fetched share that request's task
    /// instead of restarting it.
    /// </summary>
    internal Task SubmitSearchAsync()
    {
        if (!CanSubmitSearch()) { return Task.CompletedTask; }
        EnsureDefaultCategory();
        return RequestFirstBatchAsync(CaptureDraft(), fresh: false);
    }

    private BrowseResultState _resultState = BrowseResultState.NotLoaded;
    /// <summary>
    /// The four derived flags are raised only when the state actually changes, because SetProperty
    /// returns false for an equal value.
    /// </summary>
    public BrowseResultState ResultState
    {
        get => _resultState;
        private set
        {
            if (SetProperty(ref _resultState, value))
            {
                OnPropertyChanged(nameof(IsFilterEmpty));
                OnPropertyChanged(nameof(IsReplacingResults));
                OnPropertyChanged(nameof(HasQueryFailed));
                OnPropertyChanged(nameof(IsEndOfResults));
            }
        }
    }

    public override bool IsFilterEmpty => ResultState == BrowseResultState.Empty;
    public bool IsReplacingResults => ResultState == BrowseResultState.Loading;
    public bool HasQueryFailed => ResultState == BrowseResultState.Failed;

    /// <summary>
    /// True only while the window shows results, the session reports no next page and no Next
    /// request is running. Loading, Empty, Failed and NotLoaded never count as the end of results.
    /// </summary>
    public bool IsEndOfResults =>
        ResultState == BrowseResultState.Results && !_session.HasNextPage && !IsLoadingMore;

    private bool _isLoadingMore;
    public bool IsLoadingMore
    {
        get => _isLoadingMore;
        private set
        {
            if (SetProperty(ref _isLoadingMore, value))
            {
                OnPropertyChanged(nameof(IsEndOfResults));
            }
        }
    }

    private bool _hasLoadMoreFailed;
    /// <summary>
    /// Set when a Next request fails. While it is true LoadNextBatchAsync refuses to run, so
    /// further requests for the next page do nothing until RetryAsync clears the flag.
    /// </summary>
    public bool HasLoadMoreFailed
    {
        get => _hasLoadMoreFailed;
        private set => SetProperty(ref _hasLoadMoreFailed, value);
    }

    public int LoadedResultCount => _session.VisibleResultRows.Count;
    public int SelectedCount => CheckedApps.Count;
    internal BrowseResultSession Session => _session;
    public BrowseEarlierResultsRow EarlierResultsRow => _earlierResultsRow;

    private RelayCommand? _retryQueryCommand;
    /// <summary>
    /// Enabled for a failed first batch or a failed next page while the query can be edited.
    /// NotifyQueryCommands re-queries it after each state change.
    /// </summary>
    public RelayCommand RetryQueryCommand =>
        _retryQueryCommand ??= new RelayCommand(
            () => RetryAsync(),
            () => CanEditQuery && (HasQueryFailed || HasLoadMoreFailed));

    private RelayCommand? _loadEarlierResultsCommand;
    public RelayCommand LoadEarlierResultsCommand =>
        _loadEarlierResultsCommand ??= new RelayCommand(
            () => LoadEarlierResultsAsync(),
            () => CanEditQuery && _session.HasEarlierResults);

    private RelayCommand? _activateEarlierResultsRowCommand;
    /// <summary>
    /// Runs the same action as LoadEarlierResultsCommand. It is enabled only while the
    /// earlier-results row is the selected row and that command itself can execute.
    /// </summary>
    public RelayCommand ActivateEarlierResultsRowCommand =>
        _activateEarlierResultsRowCommand ??= new RelayCommand(
            () => LoadEarlierResultsAsync(),
            () => SelectedApp is BrowseEarlierResultsRow &&
                  LoadEarlierResultsCommand.CanExecute(null));

    /// <summary>
    /// A failed next page is retried first, in place, and the window is kept. The flag is cleared
    /// before the call because LoadNextBatchAsync returns at once while it is set. Otherwise the
    /// submitted query is re-requested as a fresh Replace, and with nothing submitted nothing
    /// happens.
    /// </summary>
    internal Task RetryAsync()
    {
        if (HasLoadMoreFailed)
        {
            HasLoadMoreFailed = false;
            return LoadNextBatchAsync();
        }
        var applied = SubmittedQuery;
        return applied is null ? Task.CompletedTask : RequestFirstBatchAsync(applied, fresh: true);
    }

    /// <summary>
    /// The returned task is ignored. LoadNextBatchAsync filters out calls that cannot proceed, so
    /// repeated calls while a request is running are dropped.
    /// </summary>
    public void RequestNextBatch() => LoadNextBatchAsync();

    /// <summary>
    /// Refuses to start when any request is in flight, no query is applied, the state is not
    /// Results, there is no next page, a previous next page failed, or an apply or import is
    /// running. The page index is one past the last loaded page; for example, with pages 3 to 5
    /// loaded it asks for page 6.
    /// </summary>
    internal Task LoadNextBatchAsync()
    {
        if (_inflight is not null || _appliedQuery is null ||
            ResultState != BrowseResultState.Results ||
            !_session.HasNextPage || HasLoadMoreFailed ||
            !CanEditQuery)
        {
            return Task.CompletedTask;
        }
        IsLoadingMore = true;
        HasLoadMoreFailed = false;
        return StartRequest(
            BrowseRequestKind.Next,
            _appliedQuery,
            _session.LastPageIndex + 1,
            _windowGeneration);
    }

    /// <summary>
    /// Mirrors LoadNextBatchAsync at the start of the window and asks for FirstPageIndex minus 1,
    /// so a window starting at page 4 requests page 3. Unlike the next-page path, an earlier
    /// failure does not block a new attempt; the row's HasFailed is simply reset.
    /// </summary>
    internal Task LoadEarlierResultsAsync()
    {
        if (_inflight is not null || _appliedQuery is null ||
            ResultState != BrowseResultState.Results ||
            !_session.HasEarlierResults || !CanEditQuery)
        {
            return Task.CompletedTask;
        }
        _earlierResultsRow.IsLoading = true;
        _earlierResultsRow.HasFailed = false;
        return StartRequest(
            BrowseRequestKind.Earlier,
            _appliedQuery,
            _session.FirstPageIndex - 1,
            _windowGeneration);
    }

    /// <summary>
    /// Explicit submissions cancel their predecessor and reset the window.
    /// A non-fresh request for the query already in flight reuses that request.
    /// </summary>
    private Task<BrowseRequestOutcome> RequestFirstBatchAsync(BrowseAppliedQuery query, bool fresh)
    {
        // Only a non-fresh call for an equal Replace query may share the running request; Next and
        // Earlier requests in flight never match and are cancelled below.
        if (!fresh && _inflight?.Kind == BrowseRequestKind.Replace &&
            _inflight.Query.Equals(query))
        {
            return _inflight.Completion;
        }

        // CancelInflight restores the state for the abandoned request before the generation is
        // bumped, so that request's late response fails IsCurrentRequest and ends as Superseded.
        // The load-more and earlier-row flags are reset because the new window starts at page 0.
        CancelInflight();
        var generation = ++_windowGeneration;
        IsLoadingMore = false;
        HasLoadMoreFailed = false;
        _earlierResultsRow.IsLoading = false;
        _earlierResultsRow.HasFailed = false;
        // Loading is set after CancelInflight has restored a state and before the request starts,
        // so IsReplacingResults is true while the first page is fetched. OnDraftChanged afterwards
        // makes HasPendingEdits compare against the query now in flight.
        ResultState = BrowseResultState.Loading;
        var completion = StartRequest(BrowseRequestKind.Replace, query, 0, generation);
        OnDraftChanged();
        return completion;
    }

    /// <summary>
    /// Creates the request and returns the task that completes when RunRequestAsync settles it as
    /// Committed, Failed or Superseded.
    /// </summary>
    private Task<BrowseRequestOutcome> StartRequest(
        BrowseRequestKind kind,
        BrowseAppliedQuery query,
        int pageIndex,
        int generation)
    {
        var request = new BrowseQueryRequest(kind, query, pageIndex, generation);
        // The request becomes current before RunRequestAsync starts, so the part of
        // RunRequestAsync that runs before its first await already sees it as current. If it
        // settles without yielding, _inflight is cleared again by the time Completion is assigned.
        _inflight = request;
        request.Completion = RunRequestAsync(request);
        NotifyQueryCommands();
        return request.Completion;
    }

    /// <summary>
    /// Fetches the request's page and, while the request is still the current one, commits it to
    /// the window or presents its failure. A request cancelled or replaced meanwhile ends as
    /// Superseded; whoever abandoned it has already restored the state.
    /// </summary>
    private async Task<BrowseRequestOutcome> RunRequestAsync(BrowseQueryRequest request)
    {
        var ct = request.Cancellation.Token;
        var query = request.Query;
        BrowseAppsResponse response;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the currency checks, the
            // commit and the state changes below run on the context where the request was started.
            response = await SWInstallsCache.SearchBrowseAppsAsync(
                    query.SearchText,
                    query.CategoryIds,
                    query.SearchAllCategories,
                    query.LicenseType,
                    query.InstallType,
                    query.SearchDescriptions,
                    request.PageIndex,
                    ct)
                .ConfigureAwait(true);
        }
        catch (Exception exception) when (!IsCurrentRequest(request))
        {
            // The failure of an abandoned request is only logged; its cancellation not even that.
            if (!CancellationClassifier.RepresentsCancellation(exception, ct))
            {
                LogRequestFailure(request, exception, presented: false);
            }
            return BrowseRequestOutcome.Superseded;
        }
        catch (Exception exception)
        {
            // Any exception while the request is still current, whether or not it represents
            // cancellation, is presented as this request's failure.
            return FailRequest(exception);
        }

        // The request can be cancelled or replaced while the fetch is awaited; its response is
        // then dropped without touching the window.
        if (!IsCurrentRequest(request))
        {
            return BrowseRequestOutcome.Superseded;
        }

        // Cleared before the commit, so the published rows may already ask for the next page.
        _inflight = null;
        try
        {
            // If building rows or merging them into the session throws, the error is presented
            // exactly like a fetch failure for the same request kind.
            CommitResponse(request, response);
        }
        catch (Exception exception)
        {
            return FailRequest(exception);
        }
        return BrowseRequestOutcome.Committed;

        // Clears the slot before presenting, so the commands re-queried by NotifyQueryCommands see
        // no request in flight. The Failed outcome carries the exception so that RefreshView can
        // rethrow it.
        BrowseRequestOutcome FailRequest(Exception exception)
        {
            _inflight = null;
            PresentRequestFailure(request, exception);
            NotifyQueryCommands();
            return BrowseRequestOutcome.Failed(exception);
        }
    }

    /// <summary>
    /// A request is current only while it is still the one in _inflight and the window generation
    /// it started with has not changed.
    /// </summary>
    private bool IsCurrentRequest(BrowseQueryRequest request) =>
        ReferenceEquals(_inflight, request) && request.Generation == _windowGeneration;

    /// <summary>
    /// Logs an expected external failure with the request kind and page index. presented tells
    /// whether the user saw the failure; it is false for abandoned requests.
    /// </summary>
    private void LogRequestFailure(BrowseQueryRequest request, Exception exception, bool presented) =>
        OccurrenceLogger.TryLogOccurrence(
            Logger,
            FailureOccurrence.For(exception),
            LogLevel.Error,
            QuickInstallerEventIds.ExpectedExternalFailure,
            exception,
            "Browse Apps search request failed. Kind={Kind}; Batch={Batch}; Presented={Presented}.",
            request.Kind,
            request.PageIndex,
            presented);

    /// <summary>
    /// Turns the response into rows and merges them into the session according to the request kind.
    /// It republishes Apps and only then disposes the rows the session dropped, so the view never
    /// holds a disposed row.
    /// </summary>
    private void CommitResponse(BrowseQueryRequest request, BrowseAppsResponse response)
    {
        var entries = new List<BrowseResultEntry>(response.Rows.Count);
        // If creating any row throws, the rows made so far are unhooked and disposed before
        // rethrowing, because they never reach the session, which would otherwise be the one to
        // hand them back.
        try
        {
            foreach (var dto in response.Rows)
            {
                entries.Add(new BrowseResultEntry(CreateRow(dto), dto));
            }
        }
        catch
        {
            DisposeRows(entries.Select(entry => entry.Row));
            throw;
        }

        var batch = new BrowseResultBatch(request.PageIndex, entries, response.HasNextPage);
        List<SWPackageViewModel> discarded;
        AppsViewportDisposition viewport;
        switch (request.Kind)
        {
            // Replace adopts the request's query as applied and resets the viewport to the origin.
            // Next and Earlier ask the view to preserve its anchor, so rows added at either end do
            // not reset the scroll position.
            case BrowseRequestKind.Replace:
                discarded = _session.ReplaceWindow(batch);
                _appliedQuery = request.Query;
                viewport = AppsViewportDisposition.ResetToOrigin;
                break;
            case BrowseRequestKind.Next:
                discarded = _session.AppendNext(batch);
                IsLoadingMore = false;
                viewport = AppsViewportDisposition.PreserveAnchor;
                break;
            case BrowseRequestKind.Earlier:
                discarded = _session.PrependEarlier(batch);
                _earlierResultsRow.IsLoading = false;
                viewport = AppsViewportDisposition.PreserveAnchor;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(request));
        }

        // The state comes from the whole session after the merge, not from this batch alone.
        ResultState = _session.IsEmptyResult ? BrowseResultState.Empty : BrowseResultState.Results;
        PublishVisibleRows(viewport);
        // Disposed after publishing, so Apps has already switched to the new composition.
        // DisposeRows also clears SelectedApp if it points at a discarded row.
        DisposeRows(discarded);
        Logger.LogDebug(
            "Browse batch committed. Kind={Kind}; Batch={Batch}; Rows={Rows}; HasNextPage={HasNextPage}; LoadedBatches={LoadedBatches}; Retained={Retained}.",
            request.Kind,
            request.PageIndex,
            response.Rows.Count,
            response.HasNextPage,
            _session.LoadedBatchCount,
            _session.RetainedEntries.Count);
    }

    /// <summary>
    /// A failed Replace still records its query as applied and empties the window, so Retry
    /// re-requests the same query and the list shows Failed instead of rows from an older query. A
    /// failed Next or Earlier page keeps the window and only flags the failure at the edge where it
    /// happened.
    /// </summary>
    private void PresentRequestFailure(BrowseQueryRequest request, Exception exception)
    {
        LogRequestFailure(request, exception, presented: true);
        switch (request.Kind)
        {
            case BrowseRequestKind.Replace:
                _appliedQuery = request.Query;
                var discarded = _session.ClearWindow();
                ResultState = BrowseResultState.Failed;
                PublishVisibleRows(AppsViewportDisposition.ResetToOrigin);
                DisposeRows(discarded);
                break;
            case BrowseRequestKind.Next:
                IsLoadingMore = false;
                HasLoadMoreFailed = true;
                break;
            case BrowseRequestKind.Earlier:
                _earlierResultsRow.IsLoading = false;
                _earlierResultsRow.HasFailed = true;
                break;
        }
    }

    /// <summary>
    /// Restores the presentation state after an in-flight request is abandoned.
    /// </summary>
    private void RestoreStateAfterAbandonedRequest(BrowseQueryRequest request)
    {
        switch (request.Kind)
        {
            case BrowseRequestKind.Replace:
                // Without a window, the state is NotLoaded if no query was ever applied and Failed
                // otherwise. With a window, it is Empty or Results according to the session as it
                // stands.
                ResultState = !_session.HasWindow
                    ? _appliedQuery is null
                        ? BrowseResultState.NotLoaded
                        : BrowseResultState.Failed
                    : _session.IsEmptyResult
                        ? BrowseResultState.Empty
                        : BrowseResultState.Results;
                OnDraftChanged();
                break;
            case BrowseRequestKind.Next:
                IsLoadingMore = false;
                break;
            case BrowseRequestKind.Earlier:
                _earlierResultsRow.IsLoading = false;
                break;
        }
    }

    /// <summary>
    /// Clears _inflight before cancelling the token. When RunRequestAsync resumes it therefore
    /// fails IsCurrentRequest and returns Superseded instead of committing or presenting; the
    /// presentation state is restored here instead.
    /// </summary>
    private void CancelInflight()
    {
        var request = _inflight;
        if (request is null) { return; }
        _inflight = null;
        request.Cancellation.Cancel();
        RestoreStateAfterAbandonedRequest(request);
    }

    /// <summary>
    /// Used by the import path to empty the window. The generation bump invalidates anything
    /// started for the old window, and the discarded rows are returned for the caller to dispose
    /// after it republishes.
    /// </summary>
    private List<SWPackageViewModel> ClearResultWindow()
    {
        CancelInflight();
        _windowGeneration++;
        IsLoadingMore = false;
        HasLoadMoreFailed = false;
        _earlierResultsRow.IsLoading = false;
        _earlierResultsRow.HasFailed = false;
        var discarded = _session.ClearWindow();
        ResultState = BrowseResultState.NotLoaded;
        return discarded;
    }

    /// <summary>
    /// Maps a server DTO to a row using the cached categories, license types and preferred
    /// language. The row is attached to this host, so its messages pass HandleSWPackageMessage's
    /// filter; it is hooked for installer changes, and its installed state is resolved before it is
    /// shown.
    /// </summary>
    private SWPackageViewModel CreateRow(BrowseAppDto dto)
    {
        var row = BrowseAppRowMapper.Create(
            dto,
            Settings,
            SWInstallsCache.Categories,
            SWInstallsCache.LicenseTypes,
            Settings.PreferredAppLanguage,
            SWInstallsCache.Capabilities);
        row.AttachHost(this);
        AttachRow(row);
        SetIsInstalled(row);
        return row;
    }

    private void AttachRow(SWPackageViewModel row)
    {
        row.PropertyChanged += OnRowPropertyChanged;
    }

    /// <summary>
    /// Republishes, keeping the viewport, only when the selected installer changes on a row the
    /// session still retains. Other property changes, and rows the session has already dropped, are
    /// ignored.
    /// </summary>
    private void OnRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SWPackageViewModel.SelectedInstall) ||
            sender is not SWPackageViewModel row ||
            !_session.IsRetained(row))
        {
            return;
        }
        PublishVisibleRows(AppsViewportDisposition.Preserve);
    }

    /// <summary>
    /// The sequence is copied with ToList first, because callers pass lazy queries over collections
    /// and SelectedApp. SelectedApp is cleared before a row is disposed, so the view is never left
    /// selecting a disposed row.
    /// </summary>
    private void DisposeRows(IEnumerable<SWPackageViewModel> rows)
    {
        foreach (var row in rows.ToList())
        {
            if (ReferenceEquals(SelectedApp, row))
            {
                SelectedApp = null;
            }

            row.PropertyChanged -= OnRowPropertyChanged;
            row.DisposeIfDisposable();
        }
    }

    /// <summary>
    /// Replaces Apps with the session's composed rows. Checked items are then refreshed through the
    /// base implementation, not the override, because the override reconciles and can call back
    /// into this method.
    /// </summary>
    private void PublishVisibleRows(AppsViewportDisposition viewport)
    {
        ReplaceVisibleApps(_session.Compose(), viewport);
        base.RefreshCheckedItems();
        OnPropertyChanged(nameof(LoadedResultCount));
        OnPropertyChanged(nameof(IsEndOfResults));
        NotifyQueryCommands();
    }

    /// <summary>
    /// Each command is created lazily, and a command never read is null and has nothing bound to it
    /// to notify.
    /// </summary>
    private void NotifyQueryCommands()
    {
        _retryQueryCommand?.NotifyCanExecuteChanged();
        _loadEarlierResultsCommand?.NotifyCanExecuteChanged();
        _activateEarlierResultsRowCommand?.NotifyCanExecuteChanged();
        _searchCommand?.NotifyCanExecuteChanged();
    }

    // Browse mode is not a local collection view over catalog apps.
    // A SearchText query is applied by the explicit Search command at the
    // server boundary. The bound engine collection deliberately remains
    // unfiltered so typing/deleting one character never performs client-side
    // matching.
    protected override Predicate<object> GetFilterAppView() => _ => true;

    /// <summary>
    /// The incoming list is ignored: order always comes from the session's composition, with
    /// byStatus passed through to it.
    /// </summary>
    public override List<SWPackageViewModel> GetOrderApps(
        IEnumerable<SWPackageViewModel> list,
        bool byStatus)
    {
        return _session.Compose(byStatus);
    }

    /// <summary>
    /// _session is assigned only in this constructor's body, so a call made before then gets an
    /// empty list.
    /// </summary>
    protected override List<SWPackageViewModel> CollectCheckedItems() =>
        _session?.SelectedRows ?? [];

    /// <summary>
    /// Skipped while a bulk change is deferred. Otherwise Reconcile returns the rows the session no
    /// longer keeps. A full republish follows when any were removed or when Apps differs in count
    /// from the composition; otherwise only the base checked-item refresh runs. Removed rows are
    /// disposed after the view has been updated.
    /// </summary>
    public override void RefreshCheckedItems()
    {
        WpfHelper.Invoke(() =>
        {
            if (_selectionDeferral > 0)
            {
                return;
            }

            var removed = _session.Reconcile();
            if (removed.Count > 0 ||
                Apps.Count != _session.Compose().Count)
            {
                PublishVisibleRows(AppsViewportDisposition.Preserve);
            }
            else
            {
                base.RefreshCheckedItems();
            }
            DisposeRows(removed);
        });
    }

    /// <summary>
    /// Raises the deferral around the loop, so the refreshes triggered by each row's checkbox
    /// change return early; the single RefreshCheckedItems at the end then reconciles the whole
    /// change. The decrement sits in finally so that a throwing setter or predicate cannot leave
    /// refreshes suppressed.
    /// </summary>
    private void ChangeSelection(
        IReadOnlyList<SWPackageViewModel> rows,
        Func<SWPackageViewModel, bool> isChecked)
    {
        _selectionDeferral++;
        try
        {
            foreach (var row in rows)
            {
                row.IsChecked = isChecked(row);
            }
        }
        finally
        {
            _selectionDeferral--;
        }

        RefreshCheckedItems();
    }

    protected override void ClearChecked() =>
        ChangeSelection(_session.SelectedRows, _ => false);

    /// <summary>
    /// Does nothing while a Replace is loading. Only VisibleResultRows are considered, and rows
    /// already checked are skipped, so only the rows that change are passed on.
    /// </summary>
    protected override void OnCheckAllApps()
    {
        if (IsReplacingResults) { return; }
        ChangeSelection(
            _session.VisibleResultRows.Where(row => !row.IsChecked).ToList(),
            _ => true);
    }

    /// <summary>
    /// Inverts every composed row except the earlier-results row. For example, with A checked and B
    /// unchecked, A becomes unchecked and B becomes checked.
    /// </summary>
    protected override void OnInvertCheckedApps()
    {
        if (IsReplacingResults) { return; }
        ChangeSelection(
            _session.Compose().Where(row => !ReferenceEquals(row, _earlierResultsRow)).ToList(),
            row => !row.IsChecked);
    }

    /// <summary>
    /// When the earlier-results row is selected, the toggle gesture loads earlier pages instead of
    /// checking that row.
    /// </summary>
    protected override void ToggleChecked()
    {
        if (SelectedApp is BrowseEarlierResultsRow)
        {
            _ = LoadEarlierResultsAsync();
            return;
        }

        base.ToggleChecked();
    }

    public override bool CanShowRowContextMenu => SelectedApp is not null &&
        SelectedApp is not BrowseEarlierResultsRow;

    /// <summary>
    /// The same condition that blocks query editing, so rows cannot be selected while an apply or
    /// import is running.
    /// </summary>
    public override bool IsRowSelectionLocked => !CanEditQuery;


    #region Variables


    private void InstalledAppsOnAppChanged(object? sender, EventArgs e)
    {
        SetAppsIsInstalled(false);
    }

    private void OnInstalledAppsRefreshCompleted(object? sender, EventArgs e)
    {
        SetAppsIsInstalled(false);
    }

    private void PortableAppsOnAppChanged(object? sender, EventArgs e)
    {
        SetAppsIsInstalled(true);
    }

    private void OnPortableAppsRefreshCompleted(object? sender, EventArgs e)
    {
        SetAppsIsInstalled(true);
    }

    /// <summary>
    /// Re-resolves installed state for visible rows of one kind. Busy rows and rows without an
    /// installer are skipped, and so are rows whose selected installer is of the other kind; a row
    /// with no selected installer compares null to the flag and is skipped too. Errors are
    /// presented instead of reaching the event raiser.
    /// </summary>
    private void SetAppsIsInstalled(bool isPortable)
    {
        try
        {
            // Materialised once and shared by every row's SetIsInstalled call.
            var isInstalledPkgs = (isPortable ? PortableAppsVM.Apps.Cast<IUpdateSWInstallerViewModel>()
                : InstalledAppsVM.Apps.Cast<IUpdateSWInstallerViewModel>()).ToList();
            var matchingApps = Apps
                .Where(x => !x.IsBusy &&
                            x.HasSoftwareInstaller &&
                            x.SelectedInstall?.IsPortable == isPortable);
            foreach (var app in matchingApps)
            {
                app.SetIsInstalled(isInstalledPkgs);
            }
        }
        catch (Exception ex)
        {
            PresentUnexpectedFailure(ex, "Reconcile Browse Apps installation state");
        }
    }

    /// <summary>
    /// Re-raises the import and editability properties and re-queries every command whose
    /// CanExecute depends on the busy, import or editing state, finishing with the query commands.
    /// </summary>
    public override void UpdateToolButtonsCanExecute()
    {
        WpfHelper.Invoke(() =>
        {
            OnPropertyChanged(nameof(IsImporting));
            OnPropertyChanged(nameof(IsImportPopupOpen));
            OnPropertyChanged(nameof(CanEditQuery));
            OnPropertyChanged(nameof(IsRowSelectionLocked));
            ApplyUpdatesCommand.NotifyCanExecuteChanged();
            ApplySingleUpdateCommand.NotifyCanExecuteChanged();
            CancelCommand.NotifyCanExecuteChanged();
            CategoryToggleCheckedCommand.NotifyCanExecuteChanged();
            CategorySelectCommand.NotifyCanExecuteChanged();
            CheckAllCategoriesCommand.NotifyCanExecuteChanged();
            ClearCategoriesCommand.NotifyCanExecuteChanged();
            ClearCheckedCommand.NotifyCanExecuteChanged();
            ImportAppsListCommand.NotifyCanExecuteChanged();
            RefreshAppsCommand.NotifyCanExecuteChanged();
            NotifyQueryCommands();
        });
    }
    #endregion

    #region Commands
    /// <summary>
    /// Describes the first-batch load. The completed status is formatted with LoadedResultCount
    /// when the definition is built, before any rows are loaded, while terminalStatusFactory reads
    /// the count again when the operation ends. A definition built at 0 rows therefore ends
    /// showing, say, 50.
    /// </summary>
    protected override ForegroundOperationDefinition CreateRefreshOperationDefinition() => new(
        owner: "BrowseApps.Load",
        intent: ForegroundOperationIntent.Scan,
        activeStatus: Loc.Get("BrowseApps.Loading"),
        completedStatus: Loc.Get("BrowseApps.ResultsLoadedFormat", LoadedResultCount),
        cancelledStatus: Loc.Get("Status.Cancelled"),
        failedStatus: Loc.Get("Common.ErrorOccured"),
        terminalFailureExpectation: FailureExpectation.ExpectedExternalOutcome,
        terminalStatusFactory: terminal => terminal.Outcome switch
        {
            ForegroundOperationOutcome.Completed => Loc.Get(
                "BrowseApps.ResultsLoadedFormat",
                LoadedResultCount),
            ForegroundOperationOutcome.Cancelled => Loc.Get("Status.Cancelled"),
            _ => Loc.Get("Common.ErrorOccured")
        });

    /// <summary>
    /// Ensures client settings, then restarts the submitted query, or the draft with a default
    /// category, as a fresh Replace. It waits for that request and turns its outcome into the
    /// operation's result.
    /// </summary>
    protected override async Task RefreshView(CancellationToken ct)
    {
        CurrentForegroundOperation?.ReportPhase(
            Loc.Get("BrowseApps.Loading"),
            "Getting the first Browse batch from the server.");
        // Without client settings no query is started, and the operation fails with this
        // exception.
        if (!await SWInstallsCache.EnsureGotSettingsAsync(ct))
        {
            throw new InvalidOperationException(
                "The application server did not return client settings.");
        }

        // The request is started through WpfHelper.Invoke. If Invoke yields null, the fallback
        // supplies a Superseded outcome, so the await below always has a task.
        var completion = WpfHelper.Invoke(() =>
        {
            var applied = SubmittedQuery;
            if (applied is not null)
            {
                return RequestFirstBatchAsync(applied, fresh: true);
            }
            EnsureDefaultCategory();
            return RequestFirstBatchAsync(CaptureDraft(), fresh: true);
        }) ?? Task.FromResult(BrowseRequestOutcome.Superseded);

        BrowseRequestOutcome outcome;
        // Cancelling the operation token cancels the request only while it is still the one
        // started here; if a newer search has replaced it, the newer one keeps running. The
        // registration is disposed once the request settles.
        using (var registration = ct.Register(() => WpfHelper.Invoke(() =>
        {
            if (ReferenceEquals(_inflight?.Completion, completion))
            {
                CancelInflight();
            }
        })))
        {
            outcome = await completion.ConfigureAwait(true);
        }
        // A cancelled token wins over any outcome, including the Superseded one left by
        // CancelInflight, so the operation ends as cancelled. A Failed outcome rethrows its
        // exception with the original stack, and Superseded without cancellation completes
        // normally.
        ct.ThrowIfCancellationRequested();
        if (outcome.Failure is { } failure)
        {
            ExceptionDispatchInfo.Throw(failure);
        }
        CurrentForegroundOperation?.ReportPhase(
            Loc.Get("BrowseApps.ResultsLoadedFormat", LoadedResultCount),
            $"{LoadedResultCount} Browse results are loaded.");
    }

    public override void OnRefreshingChanged()
    {
        UpdateToolButtonsCanExecute();
    }

    /// <summary>
    /// Re-checks the categories saved in the view settings, matched by id. Saved ids that are no
    /// longer present are skipped, and SingleOrDefault throws if two categories share an id.
    /// </summary>
    public void InitViewCategories()
    {
        foreach (var selectedCategoryId in ViewSettings.SelectedCategories)
        {
            var modelCategories = Categories.SingleOrDefault(x => x.SoftwareCategoryId == selectedCategoryId);
            if (modelCategories != null)
            {
                modelCategories.IsChecked = true;
            }
        }
        OnDraftChanged();
    }

    private List<SWCategoryModel> _categories = [];
    /// <summary>
    /// InitViewCategories runs only when the previous list was empty, as on the first assignment
    /// after construction. Replacing a populated list keeps whatever IsChecked values the new items
    /// carry.
    /// </summary>
    public List<SWCategoryModel> Categories
    {
        get => _categories;
        set
        {
            bool reinitView = _categories.Count > 0;
            SetProperty(ref _categories, value);
            if (!reinitView)
            {
                InitViewCategories();
            }
        }
    }

    private List<SWCategoryModel> CheckedCategories =>
        Categories.Where(x => x.IsChecked).ToList();

    /// <summary>
    /// The checked categories plus their subcategories.
    /// </summary>
    private List<int> SelectedCategoryIds
    {
        // Adds every cached category whose parent id is already in the list. For example, checking
        // 5, whose children are 7 and 8, gives [5, 7, 8]. Duplicates collapse, and ids of 0 or
        // below are removed.
        get
        {
            var selectedCategoryIds = CheckedCategories.Select(x => x.SoftwareCategoryId).ToList();
            selectedCategoryIds.AddRange(SWInstallsCache.Categories
                .Where(x => selectedCategoryIds.Contains(x.ParentCategoryId))
                .Select(x => x.SoftwareCategoryId));
            return [.. selectedCategoryIds.Distinct().Where(x => x > 0)];
        }
    }

    private SWCategoryModel? _selectedCategory;
    public SWCategoryModel? SelectedCategory
    {
        get => _selectedCategory;
        set => SetProperty(ref _selectedCategory, value);
    }

    private RelayCommand? _clearCategoriesCommand;
    /// <summary>
    /// Unchecks every category without searching. CheckedCategories is a fresh list, so changing
    /// IsChecked inside the loop does not disturb the iteration.
    /// </summary>
    public RelayCommand ClearCategoriesCommand => _clearCategoriesCommand ??= new RelayCommand(() =>
    {
        foreach (var category in CheckedCategories)
        {
            category.IsChecked = false;
        }
        OnDraftChanged();
    }, () => CanEditQuery);

    private RelayCommand? _checkAllCategoriesCommand;
    /// <summary>
    /// Checks every category and refreshes only the draft state; the results change on the next
    /// submit.
    /// </summary>
    public RelayCommand CheckAllCategoriesCommand => _checkAllCategoriesCommand ??= new RelayCommand(() =>
    {
        foreach (var category in Categories.Where(x => !x.IsChecked))
        {
            category.IsChecked = true;
        }
        OnDraftChanged();
    }, () => CanEditQuery);

    private RelayCommand? _categoryToggleCheckedCommand;
    /// <summary>
    /// Does not touch IsChecked itself. It only refreshes the draft-dependent properties and
    /// commands, and it is disabled while the query cannot be edited.
    /// </summary>
    public RelayCommand CategoryToggleCheckedCommand => _categoryToggleCheckedCommand ??= new RelayCommand(OnDraftChanged, () => CanEditQuery);

    private RelayCommand<SWCategoryModel>? _categorySelectCommand;
    /// <summary>
    /// Selecting an individual category performs an explicit search for
    /// that category and its subcategories.
    /// </summary>
    public RelayCommand<SWCategoryModel> CategorySelectCommand => _categorySelectCommand ??= new RelayCommand<SWCategoryModel>(
        (category) => OnCategorySelect(category!), _ => CanEditQuery);

    /// <summary>
    /// Makes the given category the only checked one, matched by reference, clears the search text
    /// and submits at once. Cleared text has length 0, so it is never too short, but the submit is
    /// still dropped when the query cannot be edited.
    /// </summary>
    private void OnCategorySelect(SWCategoryModel category)
    {
        foreach (var item in Categories)
        {
            item.IsChecked = ReferenceEquals(item, category);
        }
        SearchText = string.Empty;
        _ = SubmitSearchAsync();
    }

    /// <summary>
    /// Sums the download sizes of checked rows that have an installer, counting 0 for a row with no
    /// selected installer. For example, 100 MB plus 50 MB plus a row with none gives 150 MB. The
    /// total is cast to ulong before it is formatted.
    /// </summary>
    public override string CheckedDownloadFileSize
    {
        get
        {
            var totalLength = CheckedApps.Where(x => x.HasSoftwareInstaller)
                .Sum(x => x.SelectedInstall?.SoftwareInstaller.DownloadSize ?? 0);
            return ((ulong)totalLength).ToFileSize();
        }
    }

    public override string ToolbarUpdatesText =>
        Loc.Get("BrowseApps.SelectionSummaryFormat", CheckedApps.Count, CheckedDownloadFileSize);

    /// <summary>
    /// Recomputes the installable subset and the count shown in the UI whenever the checked rows
    /// change.
    /// </summary>
    protected override void OnCheckedAppsChange()
    {
        CheckedAppsToInstall = [.. CheckedApps.Where(x => x.HasSoftwareInstaller)];
        OnPropertyChanged(nameof(SelectedCount));
    }

    private AsyncRelayCommand? _refreshAppsCommand;
    /// <summary>
    /// Refreshes the rows one at a time in Apps order, awaiting each, without a cancellation token.
    /// The command is disabled while the view model is busy.
    /// </summary>
    public AsyncRelayCommand RefreshAppsCommand => _refreshAppsCommand ??= new AsyncRelayCommand(RefreshAppsInViewAsync, () => !IsBusy);

    private async Task RefreshAppsInViewAsync()
    {
        foreach (var app in Apps)
        {
            await app.RefreshAppValuesAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// On the first disposing call, it cancels the request, collects every row the session still
    /// holds plus the earlier-results row, and unhooks the row handler from those and from Apps.
    /// After base.Dispose it disposes only the collected rows that were not in Apps. Errors are
    /// logged as critical and not rethrown; a repeat call, or one with disposing false, goes
    /// straight to base.Dispose.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && !_isDisposed)
        {
            _isDisposed = true;
            try
            {
                CancelInflight();
                // Reference equality matches rows by identity rather than by any Equals the row
                // type defines.
                var visible = Apps.ToHashSet(ReferenceEqualityComparer.Instance);
                var residual = _session.ReleaseAll()
                    .Append(_earlierResultsRow)
                    .Distinct().ToList();
                foreach (var row in residual.Concat(Apps).Distinct())
                {
                    row.PropertyChanged -= OnRowPropertyChanged;
                }
                base.Dispose(disposing);
                DisposeRows(residual.Where(row => !visible.Contains(row)));
            }
            catch (Exception exception)
            {
                Logger.LogCritical(exception, "Critical error disposing BrowseAppsViewModel");
            }
        }
        else
        {
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Cancels any search request, so no page commits while rows are being applied. It then takes
    /// the session's selected rows that have an installer as the operation's items.
    /// </summary>
    protected override IReadOnlyList<SWPackageViewModel> GetApplyOperationItems()
    {
        WpfHelper.Invoke(CancelInflight);
        AppsToUpdate = _session.SelectedRows.Where(app => app.HasSoftwareInstaller).ToList();
        return AppsToUpdate;
    }

    /// <summary>
    /// Tells the session which rows are under operation; ApplyUpdatesAsync and
    /// ApplySingleUpdateAsync pair this with EndOperationRows in a finally block.
    /// </summary>
    private void BeginOperationRows(IEnumerable<SWPackageViewModel> rows) =>
        WpfHelper.Invoke(() => _session.BeginOperation(rows));

    /// <summary>
    /// After the session ends the operation, RefreshCheckedItems reconciles and republishes the
    /// selection, including rows that were unchecked after a completed install.
    /// </summary>
    private void EndOperationRows() => WpfHelper.Invoke(() =>
    {
        _session.EndOperation();
        RefreshCheckedItems();
    });

    /// <summary>
    /// The intent is Install when InstallAfterDownload is set and Download otherwise. The cancelled
    /// and mixed messages built here use zero counts; terminalStatusFactory formats the final
    /// message from the result's counts.
    /// </summary>
    protected override ForegroundOperationDefinition CreateApplyOperationDefinition(
        IReadOnlyList<SWPackageViewModel> items)
    {
        var intent = Settings.InstallAfterDownload
            ? ForegroundOperationIntent.Install
            : ForegroundOperationIntent.Download;
        var isDownloadOnly = intent == ForegroundOperationIntent.Download;
        var inProgressMessage = isDownloadOnly
            ? Loc.Get("Status.DownloadingApplicationsFormat", items.Count)
            : Loc.Get("Status.ApplyingApplicationsFormat", items.Count);
        var completedMessage = isDownloadOnly
            ? Loc.Get("Status.DownloadingApplicationsCompletedFormat", items.Count)
            : Loc.Get("Status.ApplyingApplicationsCompletedFormat", items.Count);
        var cancelledMessage = isDownloadOnly
            ? Loc.Get("Status.DownloadingApplicationsCancelledFormat", 0, items.Count)
            : Loc.Get("Status.ApplyingApplicationsCancelled");
        var mixedMessage = isDownloadOnly
            ? Loc.Get("Status.DownloadingApplicationsMixedFormat", 0, 0, 0, items.Count)
            : Loc.Get("Status.ApplyingApplicationsMixedFormat", 0, 0, 0, items.Count);
        // For example, a download-only run cancelled after 2 of 5 items formats the downloading
        // cancelled text with 2 and 5, while an install run cancelled with none completed uses the
        // plain applying cancelled text. A Failed outcome with at least one failed item uses the
        // mixed format; otherwise the generic error text is used.
        return new ForegroundOperationDefinition(
            owner: "BrowseApps.Apply",
            intent: intent,
            activeStatus: inProgressMessage,
            completedStatus: completedMessage,
            cancelledStatus: cancelledMessage,
            failedStatus: Loc.Get("Common.ErrorOccured"),
            terminalFailureExpectation: FailureExpectation.UnexpectedProductFailure,
            mixedMessage,
            itemIds: items.Select(GetForegroundOperationItemId),
            terminalStatusFactory: result => result.Outcome switch
            {
                ForegroundOperationOutcome.Completed => isDownloadOnly
                    ? Loc.Get("Status.DownloadingApplicationsCompletedFormat", result.Counts.Completed)
                    : Loc.Get("Status.ApplyingApplicationsCompletedFormat", result.Counts.Completed),
                ForegroundOperationOutcome.Cancelled when result.Counts.Completed > 0 => isDownloadOnly
                    ? Loc.Get(
                        "Status.DownloadingApplicationsCancelledFormat",
                        result.Counts.Completed,
                        result.Counts.Total)
                    : Loc.Get(
                        "Status.ApplyingApplicationsCancelledFormat",
                        result.Counts.Completed,
                        result.Counts.Total),
                ForegroundOperationOutcome.Cancelled => isDownloadOnly
                    ? Loc.Get(
                        "Status.DownloadingApplicationsCancelledFormat",
                        result.Counts.Completed,
                        result.Counts.Total)
                    : Loc.Get("Status.ApplyingApplicationsCancelled"),
                ForegroundOperationOutcome.Mixed => isDownloadOnly
                    ? Loc.Get(
                        "Status.DownloadingApplicationsMixedFormat",
                        result.Counts.Completed,
                        result.Counts.Failed,
                        result.Counts.Cancelled,
                        result.Counts.Unprocessed)
                    : Loc.Get(
                        "Status.ApplyingApplicationsMixedFormat",
                        result.Counts.Completed,
                        result.Counts.Failed,
                        result.Counts.Cancelled,
                        result.Counts.Unprocessed),
                ForegroundOperationOutcome.Failed when result.Counts.Failed > 0 =>
                    isDownloadOnly
                        ? Loc.Get(
                            "Status.DownloadingApplicationsMixedFormat",
                            result.Counts.Completed,
                            result.Counts.Failed,
                            result.Counts.Cancelled,
                            result.Counts.Unprocessed)
                        : Loc.Get(
                            "Status.ApplyingApplicationsMixedFormat",
                            result.Counts.Completed,
                            result.Counts.Failed,
                            result.Counts.Cancelled,
                            result.Counts.Unprocessed),
                _ => Loc.Get("Common.ErrorOccured")
            });
    }

    /// <summary>
    /// Download-only when InstallAfterDownload is off or the caller asks for it. The install
    /// variant names the app in each status, and both variants register the single item id.
    /// </summary>
    protected override ForegroundOperationDefinition CreateSingleApplyOperationDefinition(
        SWPackageViewModel item, bool downloadOnly = false)
    {
        var displayName = GetForegroundOperationDisplayName(item);
        if (!Settings.InstallAfterDownload || downloadOnly)
        {
            return new ForegroundOperationDefinition(
                owner: "BrowseApps.DownloadSingle",
                intent: ForegroundOperationIntent.Download,
                activeStatus: Loc.Get("Status.PreparingDownload"),
                completedStatus: Loc.Get("Status.DownloadCompleted"),
                cancelledStatus: Loc.Get("Status.DownloadCancelled"),
                failedStatus: Loc.Get("Common.ErrorOccured"),
                terminalFailureExpectation: FailureExpectation.UnexpectedProductFailure,
                itemIds: [GetForegroundOperationItemId(item)]);
        }

        return new ForegroundOperationDefinition(
            owner: "BrowseApps.InstallSingle",
            intent: ForegroundOperationIntent.Install,
            activeStatus: Loc.Get("Status.ApplyingAppFormat", displayName),
            completedStatus: Loc.Get("Status.ApplyingAppCompletedFormat", displayName),
            cancelledStatus: Loc.Get("Status.ApplyingAppCancelledFormat", displayName),
            failedStatus: Loc.Get("Status.ApplyingAppFailedFormat", displayName),
            terminalFailureExpectation: FailureExpectation.UnexpectedProductFailure,
            itemIds: [GetForegroundOperationItemId(item)]);
    }

    #endregion Commands
    /// <summary>
    /// Applies the selected Browse Apps updates and downloads.
    /// The main window is minimized while installing when configured, and
    /// restored afterwards.
    /// </summary>
    protected override async Task ApplyUpdatesAsync(
        bool silent,
        CancellationToken ct,
        bool autoApplyAllUpdates = false)
    {
        // Returns when no checked rows with installers were gathered. The method must run inside a
        // foreground operation, whose intent, fixed when the definition was built, decides whether
        // an install stage follows each download.
        if (AppsToUpdate.Count == 0) { return; }
        var session = CurrentForegroundOperation
            ?? throw new InvalidOperationException(
                "A Browse Apps batch requires an owning foreground operation session.");
        var installAfterDownload =
            session.Definition.Intent == ForegroundOperationIntent.Install;
        // One work item per row, carrying the operation item id and the diagnostic package context
        // used when a failure is recorded.
        var batchItems = AppsToUpdate
            .Select(app => new OnlineBatchWorkItem(
                GetForegroundOperationItemId(app),
                app,
                CreateDiagnosticPackageContext(app)))
            .ToList();
        // Starts as Normal, so the restore in the finally block has a defined value even when
        // there is no main window.
        var originalWindowState = WindowState.Normal;
        AdministratorAccessResolution? administratorAccess = null;
        // Both tasks are memoised for the batch: administrator access is resolved at most once,
        // and the restore point is started at most once, before the first install, with every item
        // awaiting the same task.
        Task<AdministratorAccessResolution>? administratorAccessTask = null;
        Task<AppBatchStageResult>? restorePointTask = null;

        // Caches the access task and keeps the last resolution for the finally block. IsBatch is
        // true for more than one item, or when a restore point will be created, which requires the
        // setting, a non-portable build and host support. For example, 1 item without a restore
        // point gives false and 3 items give true. The task shared by later calls observes the
        // first caller's token.
        async Task<AdministratorAccessResolution> resolveAdministratorAccessAsync(
            CancellationToken token)
        {
            administratorAccessTask ??= _applyService.ResolveAdministratorAccessAsync(Settings, token);
            var resolution = await administratorAccessTask;
            return administratorAccess = resolution with
            {
                IsBatch = batchItems.Count > 1 ||
                          (Settings.CreateSystemRestorePoint &&
                           !ClientBuildIdentity.IsPortable &&
                           (resolution.HostAvailability?
                               .SupportsOperation(
                                   PrivilegedOperationKind.CreateSystemRestorePoint) ?? false))
            };
        }

        // The download stage for one item. It reports the phase, downloads, and lets
        // AppBatchPipeline.ThrowIfCancellationCausedFailure handle a failure that coincides with
        // cancellation. A remaining failure becomes a failed result; for installs, the package is
        // then prepared and the row marked as waiting to install.
        async Task<AppBatchStageResult> downloadAsync(
            OnlineBatchWorkItem batchItem,
            CancellationToken cancellationTokenForDownload)
        {
            var download = batchItem.App;
            var displayName = download.AppDisplayName ?? string.Empty;
            var phase = installAfterDownload
                ? Loc.Get("Status.ApplyingAppFormat", displayName)
                : Loc.Get("Status.PreparingDownload");
            var activity = installAfterDownload
                ? $"Applying {displayName}."
                : $"Downloading {displayName}.";
            session.ReportPhase(phase, activity);
            // Captured before the download, so CreateFailedWorkResult can tell an exception from
            // this attempt apart from one left by an earlier attempt.
            var downloadPreviousException = download.SWStatus.LastException;
            var downloadSucceeded = await FetchService
                .DownloadAsync(download, cancellationTokenForDownload);
            AppBatchPipeline.ThrowIfCancellationCausedFailure(
                downloadSucceeded,
                cancellationTokenForDownload);
            if (!downloadSucceeded)
            {
                return CreateFailedWorkResult(
                    download,
                    "Download",
                    downloadPreviousException);
            }

            if (installAfterDownload)
            {
                // Preparation happens in the download stage. The result is stored on the work item
                // for the apply stage to take, and SetPreparation throws if an item is prepared
                // twice.
                var preparation = await PrepareOnlineInstallAsync(
                        download,
                        silent,
                        session.OperationId,
                        cancellationTokenForDownload);
                batchItem.SetPreparation(preparation);
                download.SWStatus.SetStatus(
                    SWPackageStatus.Queued,
                    Loc.Get("Status.DownloadedWaitingToInstall"));
            }
            return AppBatchStageResult.Completed;
        }

        // The install stage for one item. It waits for the shared restore point and returns its
        // result instead of installing if that did not complete. Administrator access is resolved
        // only for items prepared as Administrator or InstallerManaged; other items are applied
        // with null access.
        async Task<AppBatchStageResult> applyPrepared(
            OnlineBatchWorkItem batchItem,
            CancellationToken token)
        {
            var app = batchItem.App;
            session.ReportPhase(
                Loc.Get("Status.ApplyingAppFormat", app.AppDisplayName ?? string.Empty),
                $"Installing {app.AppDisplayName ?? "application"}.");
            AdministratorAccessResolution? access = null;
            // The first item to reach this stage starts the restore point with
            // resolveAdministratorAccessAsync and the apply service's creator; later items reuse
            // the same task.
            restorePointTask ??= StartSystemRestorePointAsync(
                resolveAdministratorAccessAsync,
                _applyService.CreateSystemRestorePointAsync,
                token,
                null);
            var restorePointResult = await restorePointTask;
            if (restorePointResult != AppBatchStageResult.Completed)
            {
                return restorePointResult;
            }
            if (batchItem.PreparedPrivilegeRequirement is
                PrivilegeRequirement.Administrator or
                PrivilegeRequirement.InstallerManaged)
            {
                access = await resolveAdministratorAccessAsync(token);
            }
            return await ApplyPreparedOnlineItemAsync(batchItem, access, token);
        }

        // Records the main window's state and minimises the window when MinimizeOnInstall is on,
        // unless this is an automatic apply-all run or the window is already minimised. Nothing
        // happens without a main window.
        WpfHelper.Invoke(() =>
        {
            var mainWindow = Application.Current?.MainWindow;
            if (mainWindow is null) { return; }
            originalWindowState = mainWindow.WindowState;
            if (!autoApplyAllUpdates &&
                Settings.MinimizeOnInstall &&
                originalWindowState != WindowState.Minimized)
            {
                mainWindow.WindowState = WindowState.Minimized;
            }
        });
        // Marks the rows as under operation before their statuses change; the outer try/finally
        // always ends the bracket.
        BeginOperationRows(AppsToUpdate);
        try
        {
            try
            {
                // Every row starts as queued for download, so the whole batch shows its state
                // before the pipeline picks the items up.
                foreach (var app in AppsToUpdate)
                {
                    app.SWStatus.SetStatus(
                        SWPackageStatus.Queued,
                        Loc.Get("Status.WaitingToDownload"));
                }

                if (Settings.AutoSortAppsByUpdates)
                {
                    OnAutomaticOperationStatusSort(DispatcherPriority.Normal);
                }

                // When the intent is Download there is no apply stage, and null is passed in its
                // place.
                Func<OnlineBatchWorkItem, CancellationToken, Task<AppBatchStageResult>>? applyStage =
                    installAfterDownload ? applyPrepared : null;
                // Each item's end is reported through RecordOnlineBatchTerminal. The next callback
                // relabels rows still in progress as Cancelling, and the last one routes user or
                // internal cancellation to the session through WpfHelper.Invoke, throwing for any
                // other kind.
                await AppBatchPipeline.ExecuteAsync(
                        batchItems,
                        downloadAsync,
                        applyStage,
                        (batchItem, terminal) => RecordOnlineBatchTerminal(session, batchItem, terminal),
                        ct,
                        batchItem =>
                        {
                            if (batchItem.App.SWStatus.IsOperationInProgress())
                            {
                                batchItem.App.SWStatus.StatusText =
                                    Loc.Get("Status.Cancelling");
                            }
                        },
                        kind => WpfHelper.Invoke(() =>
                        {
                            switch (kind)
                            {
                                case ForegroundOperationCancellationKind.User:
                                    session.RequestUserCancellation();
                                    break;
                                case ForegroundOperationCancellationKind.Internal:
                                    session.RequestInternalCancellation();
                                    break;
                                default:
                                    throw new ArgumentOutOfRangeException(nameof(kind));
                            }
                        }));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Reached only when the operation token was cancelled. Rows still showing an
                // operation in progress are marked cancelled before the exception continues; a
                // cancellation exception with an uncancelled token is not caught here.
                foreach (var app in AppsToUpdate.Where(
                    app => app.SWStatus.IsOperationInProgress()))
                {
                    app.SWStatus.SetSWCancelled();
                }
                throw;
            }
        }
        finally
        {
            // Runs after success, failure and cancellation. It ends the row bracket, releases a
            // batch-scoped administrator host, disposes any preparation an install did not take,
            // and restores the window.
            EndOperationRows();
            // administratorAccess stays null unless resolveAdministratorAccessAsync ran, so the
            // release happens only when access was resolved with a Batch host lifetime.
            if (administratorAccess?.HostLifetime ==
                PrivilegedHostLifetime.Batch)
            {
                await _applyService.ReleaseAdministratorBatchAsync();
            }

            foreach (var batchItem in batchItems)
            {
                batchItem.Dispose();
            }

            // An automatic apply-all run never minimised the window, so it has nothing to restore.
            if (!autoApplyAllUpdates)
            {
                WpfHelper.Invoke(() =>
                {
                    if (Settings.MinimizeOnInstall &&
                        originalWindowState != WindowState.Minimized &&
                        Application.Current?.MainWindow is { } mainWindow)
                    {
                        mainWindow.WindowState = originalWindowState;
                    }
                });
            }
        }
    }

    /// <summary>
    /// Applies single selected app update or download.
    /// </summary>
    protected override async Task ApplySingleUpdateAsync(
        SWPackageViewModel app,
        bool silent,
        CancellationToken ct)
    {
        // The same two-stage pipeline as ApplyUpdatesAsync, for one row, without window minimising
        // or per-row queued statuses.
        var session = CurrentForegroundOperation
            ?? throw new InvalidOperationException(
                "A Browse Apps item operation requires an owning foreground operation session.");
        var installAfterDownload =
            session.Definition.Intent == ForegroundOperationIntent.Install;
        var displayName = app.AppDisplayName ?? string.Empty;
        AdministratorAccessResolution? administratorAccess = null;
        Task<AdministratorAccessResolution>? administratorAccessTask = null;

        // Cancels any search request and marks the row as under operation before the pipeline
        // starts; the try/finally below ends the bracket and releases a batch host.
        WpfHelper.Invoke(CancelInflight);
        BeginOperationRows(new[] { app });
        // With a single item, IsBatch is true only when a restore point will also be created.
        async Task<AdministratorAccessResolution> resolveAdministratorAccessAsync(
            CancellationToken token)
        {
            administratorAccessTask ??= _applyService.ResolveAdministratorAccessAsync(Settings, token);
            var resolution = await administratorAccessTask;
            return administratorAccess = resolution with
            {
                IsBatch = Settings.CreateSystemRestorePoint &&
                          !ClientBuildIdentity.IsPortable &&
                          (resolution.HostAvailability?
                              .SupportsOperation(
                                  PrivilegedOperationKind.CreateSystemRestorePoint) ?? false)
            };
        }

        async Task<AppBatchStageResult> downloadAsync(
            OnlineBatchWorkItem batchItem,
            CancellationToken token)
        {
            var download = batchItem.App;
            session.ReportPhase(
                installAfterDownload
                    ? Loc.Get("Status.ApplyingAppFormat", displayName)
                    : Loc.Get("Status.PreparingDownload"),
                installAfterDownload
                    ? $"Applying {displayName}."
                    : $"Downloading {displayName}.");
            var previousException = download.SWStatus.LastException;
            var downloadSucceeded = await FetchService.DownloadAsync(download, token);
            AppBatchPipeline.ThrowIfCancellationCausedFailure(downloadSucceeded, token);
            if (!downloadSucceeded)
            {
                return CreateFailedWorkResult(download, "Download", previousException);
            }

            if (installAfterDownload)
            {
                batchItem.SetPreparation(await PrepareOnlineInstallAsync(
                    download,
                    silent,
                    session.OperationId,
                    token));
                download.SWStatus.SetStatus(
                    SWPackageStatus.Queued,
                    Loc.Get("Status.DownloadedWaitingToInstall"));
            }
            return AppBatchStageResult.Completed;
        }

        async Task<AppBatchStageResult> applyPrepared(
            OnlineBatchWorkItem batchItem,
            CancellationToken token)
        {
            session.ReportPhase(
                Loc.Get("Status.ApplyingAppFormat", displayName),
                $"Applying {displayName}.");
            // The restore point is started directly here, not through a memoised task as in the
            // batch method.
            var restorePointResult = await StartSystemRestorePointAsync(
                resolveAdministratorAccessAsync,
                _applyService.CreateSystemRestorePointAsync,
                token,
                null);
            if (restorePointResult != AppBatchStageResult.Completed)
            {
                return restorePointResult;
            }
            AdministratorAccessResolution? access = null;
            if (batchItem.PreparedPrivilegeRequirement is
                PrivilegeRequirement.Administrator or
                PrivilegeRequirement.InstallerManaged)
            {
                access = await resolveAdministratorAccessAsync(token);
            }
            return await ApplyPreparedOnlineItemAsync(batchItem, access, token);
        }

        try
        {
            var batchItems = new[]
            {
                new OnlineBatchWorkItem(
                    GetForegroundOperationItemId(app),
                    app,
                    CreateDiagnosticPackageContext(app))
            };
            Func<OnlineBatchWorkItem, CancellationToken, Task<AppBatchStageResult>>? applyStage =
                installAfterDownload ? applyPrepared : null;
            // null is passed for the in-progress callback, so the row's text is not switched to
            // Cancelling. Cancellation kinds other than User and Internal are ignored here rather
            // than thrown.
            await AppBatchPipeline.ExecuteAsync(
                    batchItems,
                    downloadAsync,
                    applyStage,
                    (batchItem, terminal) =>
                        RecordOnlineBatchTerminal(session, batchItem, terminal),
                    ct,
                    null,
                    kind => WpfHelper.Invoke(() =>
                    {
                        if (kind == ForegroundOperationCancellationKind.User)
                        {
                            session.RequestUserCancellation();
                        }
                        else if (kind == ForegroundOperationCancellationKind.Internal)
                        {
                            session.RequestInternalCancellation();
                        }
                    }));
        }
        finally
        {
            EndOperationRows();
            if (administratorAccess?.HostLifetime ==
                PrivilegedHostLifetime.Batch)
            {
                await _applyService.ReleaseAdministratorBatchAsync();
            }
        }
    }

    /// <summary>
    /// Builds the failed stage result for a package whose operation did not
    /// complete, preferring the exception the operation recorded.
    /// </summary>
    private AppBatchStageResult CreateFailedWorkResult(
        SWPackageViewModel app,
        string operation,
        Exception? previousException)
    {
        // A LastException that differs from the one captured before the attempt is attributed to
        // this attempt. Otherwise, including when both are null or the same object, a generic
        // InvalidOperationException naming the operation and item id is used; both count as
        // expected external outcomes.
        var exception = app.SWStatus.LastException;
        if (exception is not null && !ReferenceEquals(exception, previousException))
            return AppBatchStageResult.Failed(
                exception,
                FailureExpectation.ExpectedExternalOutcome,
                FailureOccurrence.For(exception));

        var genericException = new InvalidOperationException(
            $"{operation} did not complete for Browse Apps package '{GetForegroundOperationItemId(app)}'.");
        return AppBatchStageResult.Failed(
            genericException,
            FailureExpectation.ExpectedExternalOutcome,
            FailureOccurrence.For(genericException));
    }

    /// <summary>
    /// Applies one already-prepared Browse item and unchecks it on completion.
    /// A privileged host session failure cancels the rest of the batch.
    /// </summary>
    private async Task<AppBatchStageResult> ApplyPreparedOnlineItemAsync(
        OnlineBatchWorkItem batchItem,
        AdministratorAccessResolution? administratorAccess,
        CancellationToken cancellationToken)
    {
        var app = batchItem.App;
        var previousInstallException = app.SWStatus.LastException;
        AppPackageApplyResult applyResult;
        try
        {
            // TakePreparation clears the preparation from the work item as it is handed to the
            // apply service, so the item's Dispose no longer disposes it.
            applyResult = await _applyService.ApplyPreparedAsync(
                    batchItem.TakePreparation(),
                    administratorAccess,
                    cancellationToken);
        }
        catch (PrivilegedHostSessionFailureException sessionFailure)
        {
            // Only a privileged host session failure is turned into a result here, and it also
            // cancels the rest of the batch; other exceptions propagate to the pipeline.
            return AppBatchStageResult.FailedAndCancelBatch(
                sessionFailure,
                FailureExpectation.ExpectedExternalOutcome,
                null);
        }
        var stageResult = AppBatchPipeline.FromApplyResult(
            applyResult,
            () => CreateFailedWorkResult(app, "Install", previousInstallException));
        // A completed item is unchecked, so it drops out of the selection, while failed or
        // cancelled rows stay checked for another attempt.
        if (stageResult == AppBatchStageResult.Completed)
        {
            app.IsChecked = false;
        }
        return stageResult;
    }

    /// <summary>
    /// Leaves a row already presenting an error untouched and does not record the same exception
    /// object twice; otherwise it records the failure on the row's status.
    /// </summary>
    private static void MarkAppFailed(SWPackageViewModel app, Exception exception)
    {
        if (app.SWStatus.PresentedStatus is
            SWPackageStatus.Error)
        {
            return;
        }

        if (!ReferenceEquals(app.SWStatus.LastException, exception))
        {
            app.SWStatus.SetException(exception);
        }
    }

    /// <summary>
    /// Maps each terminal state to the row's status and to the session's per-item record. Failed
    /// expects terminal.Failure to be set, and an unknown state throws.
    /// </summary>
    private static void RecordOnlineBatchTerminal(
        ForegroundOperationSession session,
        OnlineBatchWorkItem batchItem,
        AppBatchTerminalResult terminal)
    {
        switch (terminal.State)
        {
            case AppBatchTerminalState.Completed:
                session.RecordItemCompleted(batchItem.ItemId);
                break;
            case AppBatchTerminalState.Failed:
                MarkAppFailed(batchItem.App, terminal.Failure!);
                session.RecordItemFailed(
                    batchItem.ItemId,
                    terminal.Failure!,
                    terminal.FailureExpectation,
                    terminal.FailureOccurrence,
                    batchItem.Package);
                break;
            case AppBatchTerminalState.Cancelled:
                batchItem.App.SWStatus.SetSWCancelled();
                session.RecordItemCancelled(batchItem.ItemId);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(terminal));
        }
    }

    /// <summary>
    /// Portable installers are prepared as a copy or extract to the installer's ExecPath; others
    /// are prepared as an install tied to the foreground operation id. SelectedInstall is assumed
    /// non-null here.
    /// </summary>
    private Task<AppPackageApplyPreparation> PrepareOnlineInstallAsync(
        SWPackageViewModel app,
        bool silent,
        Guid foregroundOperationId,
        CancellationToken ct)
    {
        var install = app.SelectedInstall;
        var options = CreateOnlineInstallOptions(app, silent);
        return install!.IsPortable
            ? _applyService.PrepareCopyOrExtractAsync(
                app,
                install.ExecPath,
                options,
                ct)
            : _applyService.PrepareInstallAsync(
                app,
                null,
                options,
                foregroundOperationId,
                ct);
    }

    /// <summary>
    /// The download file path is built from the configured DownloadLocation, and an unknown IsMsi
    /// counts as false. The fourth option is always false on this path.
    /// </summary>
    private SWInstallOptions CreateOnlineInstallOptions(
        SWPackageViewModel app,
        bool silent)
    {
        var install = app.SelectedInstall;
        var downloadFileName = install!.SoftwareInstaller.GetDownloadFileName(
                                Settings.DownloadLocation
                            );
        return new SWInstallOptions(
            downloadFileName,
            silent,
            install.SoftwareInstaller.IsMsi ?? false,
            false,
            install.ExecPath,
            install.InstallOptions.ForceUninstall,
            Settings,
            install.SoftwareInstaller.IsMsix);
    }

    /// <summary>
    /// The install path without a separate preparation step. It builds the same options and splits
    /// portable from non-portable installers as PrepareOnlineInstallAsync does, returning the apply
    /// service's success flag.
    /// </summary>
    protected override async Task<bool> InstallAsync(
        SWPackageViewModel app,
        bool silent,
        CancellationToken ct
        )
    {
        var install = app.SelectedInstall;
        var swInstallOptions = CreateOnlineInstallOptions(
                                app,
                                silent
                            );
        return install!.IsPortable
            ? await _applyService.CopyOrExtractAsync(app, install.ExecPath, swInstallOptions, ct)
            : await _applyService.InstallAsync(app, null, swInstallOptions, ct);
    }

    /// <summary>
    /// A row without an installer is flagged as a definition error and never matched. A
    /// non-portable selected installer is matched against installed apps; a portable one, or a
    /// missing one (null is not false), against portable apps. Errors are presented, not thrown,
    /// because this runs from message handlers and row creation.
    /// </summary>
    private void SetIsInstalled(SWPackageViewModel appInstall)
    {
        try
        {
            if (!appInstall.HasSoftwareInstaller)
            {
                appInstall.SWStatus.SetUpdate(
                    AppUpdateState.DefinitionError,
                    Loc.Get("Status.ServerError"));
                return;
            }
            if (appInstall.SelectedInstall?.IsPortable == false)
            {
                appInstall.SetIsInstalled(InstalledAppsVM.Apps);
            }
            else
            {
                appInstall.SetIsInstalled(PortableAppsVM.Apps);
            }
        }
        catch (Exception ex)
        {
            PresentUnexpectedFailure(ex, "Resolve Browse Apps installation state");
        }
    }

    private bool _isImporting;
    /// <summary>
    /// A change refreshes every tool command, because CanEditQuery and row locking depend on this
    /// flag.
    /// </summary>
    public bool IsImporting
    {
        get => _isImporting;
        private set
        {
            if (SetProperty(ref _isImporting, value))
            {
                UpdateToolButtonsCanExecute();
            }
        }
    }

    private bool _isImportPopupOpen;
    public bool IsImportPopupOpen
    {
        get => _isImportPopupOpen;
        set => SetProperty(ref _isImportPopupOpen, value);
    }

    /// <summary>The summary of the most recent committed import.</summary>
    internal BrowseImportSummary? LastImportSummary { get; private set; }

    /// <summary>
    /// When no presenter was injected, a Material Design presenter is created on first use and
    /// kept.
    /// </summary>
    private IBrowseImportPresenter ImportPresenter =>
        _importPresenter ??= new MaterialDesignBrowseImportPresenter();

    private RelayCommand? _importAppsListCommand;
    /// <summary>
    /// The command does not observe the task of its async lambda, so OnImportAppsListAsync catches
    /// and presents its own exceptions.
    /// </summary>
    public RelayCommand ImportAppsListCommand => _importAppsListCommand ??= new RelayCommand(async () =>
    {
        await OnImportAppsListAsync();
    }, () => !IsBusy);

    /// <summary>
    /// Closes the popup and opens a file dialog preset with the last export file and its folder.
    /// Only a confirmed choice is imported; cancelling the dialog does nothing.
    /// </summary>
    private async Task OnImportAppsListAsync()
    {
        try
        {
            IsImportPopupOpen = false;
            var lastFileName = Settings.AppViewSettings.LastExportFile;
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                AddExtension = true,
                DefaultExt = ".csv",
                Filter = $"{Loc.Get("BrowseApps.SupportedFiles")} (*.csv;*.xlsx)|*.csv;*.xlsx|" +
                         $"{Loc.Get("BrowseApps.CsvFile")} (*.csv)|*.csv|" +
                         $"{Loc.Get("BrowseApps.ExcelFile")} (*.xlsx)|*.xlsx",
                Title = Loc.Get("BrowseApps.ImportApplicationsTitle"),
                FileName = lastFileName
            };
            if (!string.IsNullOrEmpty(lastFileName))
            {
                dlg.InitialDirectory = lastFileName.GetDirectoryPath();
            }

            if (dlg.ShowDialog(Application.Current?.MainWindow ?? null) == true)
            {
                await ImportAppsListFromFileAsync(dlg.FileName);
            }
        }
        catch (Exception ex)
        {
            PresentUnexpectedFailure(ex, "Import Browse Apps list");
        }
    }

    /// <summary>
    /// Imports a user-selected .csv/.xlsx app list as one foreground
    /// operation, then refreshes the visible rows.
    /// </summary>
    internal async Task ImportAppsListFromFileAsync(string fileName)
    {
        // Cancels any search request, so no page commits during the import. IsImporting and
        // IsRefreshing are raised for the duration and reset in finally, after which every visible
        // row refreshes its values, even if the import failed.
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        WpfHelper.Invoke(CancelInflight);
        IsImporting = true;
        IsRefreshing = true;
        try
        {
            await ImportAppsListCoreAsync(fileName).ConfigureAwait(true);
        }
        finally
        {
            IsRefreshing = false;
            IsImporting = false;
            foreach (var app in Apps.ToList())
            {
                await app.RefreshAppValuesAsync(CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// Runs the import as a foreground operation and shows its notice once
    /// the operation completed.
    /// </summary>
    private async Task ImportAppsListCoreAsync(string fileName)
    {
        // The operation body fills outcome. terminalStatusFactory reads it for the completed
        // status, and the code below reads it afterwards for the notice.
        string? notice = null;
        BrowseImportOutcome? outcome = null;

        var result = await RunForegroundOperationAsync(
                new ForegroundOperationDefinition(
                    owner: "BrowseApps.Import",
                    intent: ForegroundOperationIntent.Import,
                    activeStatus: Loc.Get("BrowseApps.ImportApplicationsTitle"),
                    completedStatus: Loc.Get("BrowseApps.ImportCompletedFormat", 0),
                    cancelledStatus: Loc.Get("Status.Cancelled"),
                    failedStatus: Loc.Get("Common.ErrorOccured"),
                    terminalFailureExpectation: FailureExpectation.ExpectedExternalOutcome,
                    terminalStatusFactory: terminal => terminal.Outcome switch
                    {
                        ForegroundOperationOutcome.Completed => outcome?.StatusText ??
                                                                Loc.Get("Status.Cancelled"),
                        ForegroundOperationOutcome.Cancelled => Loc.Get("Status.Cancelled"),
                        _ => Loc.Get("Common.ErrorOccured")
                    }),
                async (session, ct) =>
                {
                    outcome = await ImportCoreAsync(fileName, session, ct);
                },
                CancellationToken.None).ConfigureAwait(true);

        // A notice appears only for a completed operation that produced one. Rejected files and
        // 'nothing to import' results carry a notice; an import that selected rows, or a declined
        // question, carries none.
        if (result.Outcome == ForegroundOperationOutcome.Completed &&
            (notice = outcome?.Notice) is not null)
        {
            WpfHelper.Invoke(() => ImportPresenter.ShowNotice(notice));
        }
    }

    /// <summary>
    /// Reads the file off the calling thread, rejects an invalid or oversized list with a notice,
    /// and asks whether to keep the current selection when one exists. It then fetches server
    /// candidates for the file's names and turns them into checked rows through ResolveAndCommit.
    /// </summary>
    private async Task<BrowseImportOutcome> ImportCoreAsync(
        string fileName,
        ForegroundOperationSession session,
        CancellationToken ct)
    {
        BrowseImportFile file;
        try
        {
            // An invalid file becomes a Rejected outcome naming the offending line, so the
            // operation still completes; other read errors propagate and fail it.
            file = await Task.Run(() => BrowseImportFile.Read(fileName), ct).ConfigureAwait(true);
        }
        catch (BrowseImportFileException exception)
        {
            Logger.LogWarning(
                exception,
                "Browse import file is not a valid app list. Line={Line}.",
                exception.LineNumber);
            return BrowseImportOutcome.Rejected(
                Loc.Get("BrowseApps.ImportInvalidFileFormat", exception.LineNumber));
        }

        ct.ThrowIfCancellationRequested();
        session.ReportPhase(
            Loc.Get("BrowseApps.PreparingImportFormat", file.Apps.Count),
            $"Preparing to import {file.Apps.Count} applications");
        // ExceedsLookupLimit comes from the file; the 1000 here only feeds the log entry and the
        // message.
        if (file.ExceedsLookupLimit)
        {
            Logger.LogInformation(
                "Browse import rejected before lookup: {Names} distinct app names exceed the limit of {Limit}.",
                file.LookupNames.Count,
                1000);
            return BrowseImportOutcome.Rejected(
                Loc.Get(
                    "BrowseApps.ImportTooManyAppsFormat",
                    file.LookupNames.Count,
                    1000));
        }

        // KeepSelected is the default when nothing is checked. A null task from WpfHelper.Invoke
        // counts as Cancel, and Cancel ends the import as Declined, whose status reads as
        // cancelled.
        var choice = BrowseImportSelectionChoice.KeepSelected;
        var selectedCount = WpfHelper.Invoke(() => _session.SelectedRows.Count);
        if (selectedCount > 0)
        {
            var question = WpfHelper.Invoke(
                () => ImportPresenter.ChooseSelectionAsync(selectedCount, ct).AsTask());
            choice = question is null
                ? BrowseImportSelectionChoice.Cancel
                : await question.ConfigureAwait(true);
            if (choice == BrowseImportSelectionChoice.Cancel)
            {
                Logger.LogInformation("Browse import cancelled at the Keep/Discard question.");
                return BrowseImportOutcome.Declined;
            }
        }

        // Settings are fetched only when the category or license type cache is empty, because
        // CreateRow maps rows with both.
        if ((SWInstallsCache.Categories.Count == 0 || SWInstallsCache.LicenseTypes.Count == 0) &&
            !await SWInstallsCache.EnsureGotSettingsAsync(ct))
        {
            throw new InvalidOperationException(
                "The application server did not return client settings.");
        }

        // An empty name list skips the server call and resolves against an empty candidate set.
        var response = file.LookupNames.Count == 0
            ? new BrowseImportCandidatesResponse(Array.Empty<BrowseAppDto>())
            : await SWInstallsCache.GetBrowseImportCandidatesAsync(file.LookupNames, ct);
        ct.ThrowIfCancellationRequested();
        Logger.LogInformation(
            "Browse import lookup returned {Groups} candidate groups for {Names} names.",
            response.Rows.Count,
            file.LookupNames.Count);

        BrowseImportSummary? resolved;
        try
        {
            // Resolution creates rows and changes the session, and it runs through
            // WpfHelper.Invoke. Failures other than cancellation are logged with the line and
            // candidate counts and rethrown; a null result is turned into cancellation.
            resolved = WpfHelper.Invoke(
                () => ResolveAndCommit(file, response, choice, ct));
        }
        catch (Exception exception) when (!CancellationClassifier.RepresentsCancellation(exception, ct))
        {
            OccurrenceLogger.TryLogOccurrence(
                Logger,
                FailureOccurrence.For(exception),
                LogLevel.Error,
                QuickInstallerEventIds.UnexpectedProductFailure,
                exception,
                "Browse import could not resolve or commit its matches. Lines={Lines}; Candidates={Candidates}.",
                file.Apps.Count,
                response.Rows.Count);
            throw;
        }
        var summary = resolved
            ?? throw new OperationCanceledException(ct);
        LastImportSummary = summary;
        Logger.LogInformation(
            "Browse import committed. Selected={Selected}; AlreadyInstalled={AlreadyInstalled}; NotFound={NotFound}; Choice={Choice}.",
            summary.Selected,
            summary.AlreadyInstalled,
            summary.NotFound,
            choice);

        var status = Loc.Get(
            "BrowseApps.ImportSummaryFormat",
            summary.Selected,
            summary.AlreadyInstalled,
            summary.NotFound);
        // With nothing newly selected, the status doubles as the notice when some matches were
        // already installed; otherwise a 'no applications' notice is used. A successful selection
        // opens the import popup instead.
        if (summary.Selected == 0)
        {
            return new BrowseImportOutcome(
                status,
                summary.AlreadyInstalled > 0 ? status : Loc.Get("BrowseApps.NoApplicationsToImport"));
        }

        IsImportPopupOpen = true;
        return new BrowseImportOutcome(status, null);
    }

    /// <summary>
    /// Stages one row per candidate group, matches each file line to a row and installer, and
    /// checks the matches that are not installed. It then replaces the window with just those rows.
    /// Staged rows that are not kept are disposed, and an exception before commitSucceeded disposes
    /// every staged row.
    /// </summary>
    private BrowseImportSummary ResolveAndCommit(
        BrowseImportFile file,
        BrowseImportCandidatesResponse response,
        BrowseImportSelectionChoice choice,
        CancellationToken ct)
    {
        // Maps each staged row, by identity, to the candidate DTO it came from, so that duplicates
        // of a group can be detected and further rows created from that DTO.
        var sources = new Dictionary<SWPackageViewModel, BrowseAppDto>(
            ReferenceEqualityComparer.Instance);
        var staged = new List<SWPackageViewModel>();
        SWPackageViewModel CreateStaged(BrowseAppDto dto)
        {
            var row = CreateRow(dto);
            staged.Add(row);
            sources[row] = dto;
            return row;
        }

        var retainedMatches = new List<SWPackageViewModel>();
        var importedMatches = new List<SWPackageViewModel>();
        var alreadyInstalled = 0;
        var notFound = 0;
        var commitSucceeded = false;
        // Suppresses the refreshes triggered by setting IsChecked on matched rows until the whole
        // file has been resolved.
        _selectionDeferral++;
        try
        {
            foreach (var dto in response.Rows)
            {
                CreateStaged(dto);
            }

            // A snapshot of the first-pass rows; rows created later for duplicates are added to
            // staged but never matched against.
            var preparedRows = staged.ToList();
            foreach (var local in file.Apps)
            {
                ct.ThrowIfCancellationRequested();
                var matchedRow = preparedRows.GetLocalMatch(
                    local,
                    out var matchedInstall,
                    Settings.IncludeBetas) as SWPackageViewModel;
                if (matchedRow is null)
                {
                    notFound++;
                    continue;
                }

                // When a row already retained for an earlier line also matches this line, a second
                // row is created from the same group instead of changing the first row's
                // installer. For example, lines for the x86 and x64 builds yield two rows, while a
                // second x64 line is skipped.
                var existing = retainedMatches.GetLocalMatch(
                    local,
                    out var existingInstall,
                    Settings.IncludeBetas) as SWPackageViewModel;
                if (existing is not null)
                {
                    var group = sources[existing];
                    var wantedInstall = existingInstall!;
                    if (retainedMatches.Any(held =>
                            ReferenceEquals(sources[held], group) &&
                            held.SelectedInstall?.Platforms == wantedInstall.Platforms))
                    {
                        // A compatible duplicate installer in the same lookup
                        // group does not justify another visible staged row.
                        continue;
                    }

                    matchedRow = CreateStaged(group);
                    // Single requires exactly one installer in the new row with the matched
                    // package uid, platforms and LCID. Anything else throws, and the finally block
                    // then disposes all staged rows.
                    matchedInstall = matchedRow.PackageInstalls
                        .Single(candidate => candidate.PackageUid == wantedInstall.PackageUid &&
                            candidate.Platforms == wantedInstall.Platforms &&
                            candidate.LCID == wantedInstall.LCID);
                }
                matchedRow.SetSelectedInstall(matchedInstall!);
                SetIsInstalled(matchedRow);
                retainedMatches.Add(matchedRow);
                // Already-installed matches are retained for duplicate detection but are neither
                // checked nor imported; they only count toward AlreadyInstalled.
                if (matchedRow.IsInstalled)
                {
                    alreadyInstalled++;
                }
                else
                {
                    matchedRow.IsChecked = true;
                    importedMatches.Add(matchedRow);
                }
            }

            commitSucceeded = true;
        }
        finally
        {
            _selectionDeferral--;
            if (!commitSucceeded)
            {
                DisposeRows(staged);
            }
        }

        // ClearChecked works on the session's selected rows, which do not include the newly staged
        // ones, so only the previous selection is unchecked. It is skipped when the file matched
        // nothing.
        if (choice == BrowseImportSelectionChoice.DiscardSelected &&
            (importedMatches.Count > 0 || alreadyInstalled > 0))
        {
            ClearChecked();
        }

        var removed = new List<SWPackageViewModel>();
        // Only when something was imported is the window cleared and replaced by the imported rows
        // as retained, selected entries. The old window's rows are disposed after that republish.
        if (importedMatches.Count > 0)
        {
            removed = ClearResultWindow();
            RetainSelectedRows(
                importedMatches.Select(row => new BrowseResultEntry(row, sources[row])).ToList());
        }
        DisposeRows(removed);
        // Staged rows that were not imported, including already-installed matches and unmatched
        // candidates, are disposed here.
        DisposeRows(staged.Cast<SWPackageViewModel>().Except(importedMatches, ReferenceEqualityComparer.Instance).Cast<SWPackageViewModel>());
        return new BrowseImportSummary(importedMatches.Count, alreadyInstalled, notFound);
    }

    /// <summary>
    /// Attaches hydrated rows to this view model and retains them as selected rows.
    /// </summary>
    internal IReadOnlyCollection<SWPackageViewModel> RetainSelectedRows(
        IReadOnlyList<SWPackageViewModel> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        foreach (var row in rows)
        {
            row.AttachHost(this);
            AttachRow(row);
        }

        // Entries built from bare rows carry no source DTO.
        var entries = rows.Select(row => new BrowseResultEntry(row, null)).ToList();
        return RetainSelectedRows(entries);
    }

    /// <summary>
    /// Adds the entries to the retained rows, republishes the visible rows and
    /// returns the rows that were kept.
    /// </summary>
    internal IReadOnlyCollection<SWPackageViewModel> RetainSelectedRows(
        IReadOnlyList<BrowseResultEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // SelectedApp is cleared first, so it cannot point at a row the session discards. Rejected
        // rows are left out of the returned set and disposed after the republish, which resets the
        // viewport to the origin.
        SelectedApp = null;
        var discarded = _session.AddRetained(entries);
        var rows = entries.Select(entry => entry.Row).ToList();
        var visibleRows = rows.Except(discarded, ReferenceEqualityComparer.Instance).Cast<SWPackageViewModel>().ToList();
        PublishVisibleRows(AppsViewportDisposition.ResetToOrigin);
        DisposeRows(discarded);
        return visibleRows;
    }

    /// <summary>
    /// Carries one row through the pipeline with its single-use preparation: set once in the
    /// download stage, taken once in the apply stage, and disposed with the item if it was never
    /// taken.
    /// </summary>
    private sealed class OnlineBatchWorkItem : IDisposable
    {
        public OnlineBatchWorkItem(string itemId, SWPackageViewModel app, FailurePackageContext? package)
        {
            ItemId = itemId;
            App = app;
            Package = package;
        }

        public string ItemId { get; }

        public SWPackageViewModel App { get; }

        public FailurePackageContext? Package { get; }

        private AppPackageApplyPreparation? Preparation { get; set; }

        /// <summary>
        /// Throws when read before SetPreparation or after TakePreparation has cleared the
        /// preparation.
        /// </summary>
        public PrivilegeRequirement PreparedPrivilegeRequirement =>
            (Preparation ?? throw new InvalidOperationException(
                "The Browse Apps package was not prepared before privilege resolution.")).PrivilegeRequirement;

        public void SetPreparation(AppPackageApplyPreparation preparation)
        {
            ArgumentNullException.ThrowIfNull(preparation);
            if (Preparation is not null)
            {
                throw new InvalidOperationException("The Browse Apps package was prepared more than once.");
            }
            Preparation = preparation;
        }

        public AppPackageApplyPreparation TakePreparation()
        {
            var preparation = Preparation ?? throw new InvalidOperationException(
                "The Browse Apps package was not prepared before dispatch.");
            Preparation = null;
            return preparation;
        }

        public void Dispose()
        {
            Preparation?.Dispose();
        }
    }

    /// <summary>
    /// StatusText becomes the operation's completed status, and a non-null Notice is shown to the
    /// user afterwards. Rejected uses the same text for both, while Declined shows a cancelled
    /// status and no notice.
    /// </summary>
    private sealed record BrowseImportOutcome(string StatusText, string? Notice)
    {
        public static BrowseImportOutcome Declined => new(Loc.Get("Status.Cancelled"), null);
        public static BrowseImportOutcome Rejected(string notice) => new(notice, notice);
    }
}
