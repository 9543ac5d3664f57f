/*
 * Lists the software packages offered by the server cache as package view models, filters them for
 * display, and downloads and installs the ones the user checks. A refresh fetches the cache on a
 * background thread, groups installers into packages, marks each package installed or not against
 * the installed and portable app view models, orders the list and then re-runs the filter. Filter
 * choices are written back to ViewSettings as they change, and the filter predicate is rebuilt
 * from them on every pass. Events from the two local app view models keep the installed flags
 * current, and messenger events route package and status notifications here. Import mode swaps the
 * list for the apps matched from a CSV or Excel file, and leaving import mode reloads the full
 * list.
 */
using ZalnoRia.Core.WPF.Helpers;
using ZalnoRia.Core.WPF;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using FENDANIA.App.Models;
using FENDANIA.App.UI.Logging;
using FENDANIA.App.UI.Messaging;
using FENDANIA.App.UI.Services;
using FENDANIA.Models.Shared;
using Syncfusion.Windows.Shared;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ZalnoRia.InstalledApps.Models;
using ZalnoRia.Excel;

namespace FENDANIA.App.UI.ViewModels;

public sealed class OnlineAppsViewModel : SWAppsViewModelBase<SWPackageViewModel>, IOnlineAppsViewModel
{
    /// <summary>
    /// Tag passed with each log call made by HandleStatusMessageEvent.
    /// </summary>
    private const string Location = "OnlineApp";

    // Settings
    private int _selectedCategoryFilter;
    /// <summary>
    /// Zero means no install type filter; 2 keeps only portable installs and any other positive
    /// value keeps only non-portable ones.
    /// </summary>
    private int _selectedInstallTypeFilter;
    /// <summary>
    /// Zero means no installed filter; 1 keeps only installed apps and any other positive value
    /// keeps only apps that are not installed.
    /// </summary>
    private int _selectedIsInstalledFilter;

    /// <summary>
    /// All and Undefined both turn license filtering off in the predicate built by
    /// GetFilterAppView.
    /// </summary>
    private LicenseTypeEnum _selectedLicenseTypeId;

    /// <summary>
    /// Dependencies
    /// </summary>
    public IInstalledAppsViewModel InstalledAppsVM { get; }

    public IPortableAppsViewModel PortableAppsVM { get; }

    /// <summary>
    /// Replaced in the constructor by the fixed list from GetLicenseTypes.
    /// </summary>
    private List<SWLicenseType> _licenseTypes = new List<SWLicenseType>(0);
    
    /// <summary>
    /// Checked Apps to Install
    /// </summary>
    public List<SWPackageViewModel> CheckedAppsToInstall { get; private set; } = new List<SWPackageViewModel>(0);

    /// <summary>
    /// ViewSettings must be assigned before GetViewSettings runs, because that method copies the
    /// saved filter values out of it into the backing fields.
    /// </summary>
    public OnlineAppsViewModel(ILoggerFactory logger, SettingsModel settings, SWInstallsCacheService swInstallsCache, IInstalledAppsViewModel installedAppsVM, IPortableAppsViewModel portableAppsVM) : base(logger.CreateLogger<OnlineAppsViewModel>(), settings, swInstallsCache)
    {
        Logger.LogDebug("Initializing OnlineAppsViewModel");

        ViewSettings = settings.AppViewSettings.OnlineAppsSettings;

        InstalledAppsVM = installedAppsVM;
        PortableAppsVM = portableAppsVM;

        // Refresh and change events from both local lists re-run SetAppsIsInstalled, so the
        // installed flags here follow installs and removals made elsewhere.
        InstalledAppsVM.OnRefreshCompleted += OnInstalledAppsRefreshCompleted;
        PortableAppsVM.OnRefreshCompleted += OnPortableAppsRefreshCompleted;

        InstalledAppsVM.OnAppChanged += InstalledAppsOnAppChanged;
        PortableAppsVM.OnAppChanged += PortableAppsOnAppChanged;
        
        // All is the default; GetViewSettings replaces it only when a positive license value was
        // saved.
        SetProperty(ref _selectedLicenseTypeId, LicenseTypeEnum.All);

        LicenseTypes = GetLicenseTypes();

        GetViewSettings();

        // The handlers receive the recipient as r instead of capturing this, which is the usual
        // pattern for the toolkit messenger.
        Messenger.Register<OnlineAppsViewModel, SWPackageViewModelEvent>(this, (r, m) => r.HandleSWPackageMessage(m));
        Messenger.Register<OnlineAppsViewModel, StatusMessageEvent>(this, (r, m) => r.HandleStatusMessageEvent(m));

        Logger.LogDebug("Initializing OnlineAppsViewModel OK");
    }

    /// <summary>
    /// Routes a status message along two flags: error or not, and whether it goes to the status
    /// display or only to the log. Exception payloads go to the overloads that take the exception.
    /// </summary>
    private void HandleStatusMessageEvent(StatusMessageEvent e)
    {
        if (e.LogType == LogLevel.Error)
        {
            if (e.SetStatus)
            {
                if (e.Message is Exception ex)
                {
                    // The null string cast picks the SetError overload that takes an exception and
                    // a detailed message.
                    SetError((string?)null, ex, e.DetailedMessage);
                }
                else
                {
                    SetError(e.Message?.ToString(), e.DetailedMessage);
                }
            }
            else
            {
                if (e.Message is Exception ex)
                {
                    Logger.LogError(ex, Location);
                    // Only logged errors that carry an exception get the timeout check; string
                    // errors are only logged.
                    ShowErrorIfTimeout(ex);
                }
                else
                {
                    // Falls back to the detailed message when the message object is null.
                    Logger.LogError(e.Message?.ToString() ?? e.DetailedMessage, Location);
                }
            }
        }
        else
        {
            if (e.SetStatus)
            {
                SetStatus(e.Message?.ToString(), e.DetailedMessage, e.LogType);
            }
            else
            {
                // An empty string is logged when both the message and the detailed message are
                // null.
                LogHelper.LogEntry(Logger, e.LogType, e.Message?.ToString() ?? e.DetailedMessage ?? string.Empty, Location);
            }
        }
    }

    /// <summary>
    /// Event names other than these three are ignored.
    /// </summary>
    private void HandleSWPackageMessage(SWPackageViewModelEvent e)
    {
        switch (e.EventName)
        {
            case SWPackageEvents.SelectedInstall:
                // A newly selected install may be portable or not, so its installed state is
                // recomputed against the matching local list.
                SetIsInstalled(e.ViewModel);
                break;

            case SWPackageEvents.Checked:
                RefreshCheckedItems();
                break;

            case SWPackageEvents.RestartRequired:
                // The flag is copied rather than OR-ed in, so a later event with RestartRequired
                // false clears it again.
                RestartRequired = e.ViewModel.RestartRequired;
                break;
        }
    }

    #region Filters

    public OnlineAppsViewSettings ViewSettings { get; }

    /// <summary>
    /// Runs on the UI thread through WpfHelper.Invoke. It restores the saved filters through
    /// SetProperty, so the property setters are bypassed: nothing is written back to ViewSettings
    /// and no filter pass starts.
    /// </summary>
    protected override void GetViewSettings()
    {
        WpfHelper.Invoke(() =>
        {
            SearchText = ViewSettings.SearchText;
            // Clearing the saved search text means a later save does not keep it.
            ViewSettings.SearchText = string.Empty; // do not persist search text but use it this time only

            // A saved value of zero or less keeps the All default set in the constructor.
            if (ViewSettings.LicenseType > 0)
            {
                SetProperty(ref _selectedLicenseTypeId, (LicenseTypeEnum)ViewSettings.LicenseType);
            }

            SetProperty(ref _selectedCategoryFilter, ViewSettings.SelectedCategoryFilter);
            SetProperty(ref _selectedInstallTypeFilter, ViewSettings.SelectedInstallTypeFilter);
            SetProperty(ref _selectedIsInstalledFilter, ViewSettings.SelectedIsInstalledFilter);
        });
    }

    /// <summary>
    /// Every filter setter follows the same order: store the value, copy it into ViewSettings so it
    /// persists, then start a filter pass.
    /// </summary>
    public int SelectedCategoryFilter
    {
        get => _selectedCategoryFilter;
        set
        {
            SetProperty(ref _selectedCategoryFilter, value);
            ViewSettings.SelectedCategoryFilter = _selectedCategoryFilter;

            // The filter task is started without being awaited. If IsRefreshCategory or IsBusy is
            // set at that moment, FilterAppsAsync returns without filtering.
            FilterAppsAsync();
        }
    }

    public int SelectedInstallTypeFilter
    {
        get => _selectedInstallTypeFilter;
        set
        {
            SetProperty(ref _selectedInstallTypeFilter, value);
            ViewSettings.SelectedInstallTypeFilter = _selectedInstallTypeFilter;

            FilterAppsAsync();
        }
    }

    /// <summary>
    /// Category filter 0 lets a valid search ignore the checked categories; see the category step
    /// in GetFilterAppView.
    /// </summary>
    private bool SearchAllCategories => SelectedCategoryFilter == 0;

    public int SelectedIsInstalledFilter
    {
        get => _selectedIsInstalledFilter;
        set
        {
            SetProperty(ref _selectedIsInstalledFilter, value);
            ViewSettings.SelectedIsInstalledFilter = _selectedIsInstalledFilter;

            FilterAppsAsync();
        }
    }

    /// <summary>
    /// Fixed entries for the license type selector, with All first.
    /// </summary>
    private List<SWLicenseType> GetLicenseTypes()
    {
        return
        [
            new SWLicenseType { Description = "All", LicenseTypeId = LicenseTypeEnum.All, Name = "All" },
            new SWLicenseType { Description = "Free", LicenseTypeId = LicenseTypeEnum.Free, Name = "Free" },
            new SWLicenseType { Description = "Trial", LicenseTypeId = LicenseTypeEnum.Trial, Name = "Trial" },
            new SWLicenseType { Description = "Paid", LicenseTypeId = LicenseTypeEnum.Paid, Name = "Paid" }
        ];
    }

    /// <summary>
    /// Computes the selected category ids and the trimmed search text once. The predicate it
    /// returns then tests each package in turn: search words first, then, outside import mode,
    /// license type, category, install type and installed state. Each test can reject the package
    /// early.
    /// </summary>
    protected override Predicate<object> GetFilterAppView()
    {
        // SelectedCategoryIds contains the checked categories plus categories in the cache whose
        // parent is checked.
        ViewSettings.SelectedCategories = SelectedCategoryIds;

        // When no category is checked but categories exist, the first one is checked and used. The
        // list is never filtered with an empty category set while categories are loaded.
        if (ViewSettings.SelectedCategories.Count == 0 && Categories.Count > 0)
        {
            var selectedCategory = Categories.First();
            ViewSettings.SelectedCategories = [selectedCategory.SoftwareCategoryId];
            selectedCategory.IsChecked = true;
        }

        var search = SearchText?.Trim() ?? string.Empty;

        return obj =>
        {
            var item = (SWPackageViewModel)obj;

            var show = true;
            // Search text shorter than ValidSearchLength applies no text filter at all.
            if (search.Length >= ValidSearchLength)
            {
                // Every word of two or more characters must match, so the words are AND-ed. For
                // "video edit", both "video" and "edit" must be found in the name or publisher.
                // Single-character words are skipped, so a search made only of them rejects
                // nothing.
                foreach (var s in search.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(x => x.Length > 1))
                {
                    show = item.AppDisplayName.IndexOfX(s, 0, false) >= 0 ||
                           item.DisplayPublisher.IndexOfX(s, 0, false) >= 0;

                    // search in descriptions?
                    if (!show && Settings.ExpandSearchResults)
                    {
                        // Descriptions are searched only when the name and publisher miss and
                        // ExpandSearchResults is on.
                        show = item.ShortDescription.IndexOfX(s, 0, false) >= 0 ||
                               item.Description.IndexOfX(s, 0, false) >= 0;
                    }

                    if (!show)
                    {
                        break;
                    }
                }

                if (!show)
                {
                    return false;
                }
            }
            
            // During import only the search test applies, so every imported app stays visible
            // whatever its license or category.
            if (!IsImporting)
            {
                if (SelectedLicenseTypeId != LicenseTypeEnum.All &&
                    SelectedLicenseTypeId != LicenseTypeEnum.Undefined)
                    {
                        List<LicenseTypeEnum> searchTypes = [SelectedLicenseTypeId];

                    // Free also matches OpenSource and PublicDomain packages. Trial and Paid match
                    // only themselves.
                    if (SelectedLicenseTypeId == LicenseTypeEnum.Free) // include open source
                    {
                        searchTypes.AddRange(
                        [
                            LicenseTypeEnum.OpenSource, LicenseTypeEnum.PublicDomain
                        ]);
                    }

                    show = searchTypes.Contains(item.LicenseType);
                }

                if (!show)
                {
                    return false;
                }

                // The category test runs when categories are checked. It is dropped when category
                // filter 0 is combined with a valid search. With filter 0 and search "zip", every
                // category is searched; with filter 1, the checked categories still restrict the
                // results.
                var hasCategoryFilter = CheckedCategories.Count > 0;
                if (hasCategoryFilter)
                {
                    hasCategoryFilter = !SearchAllCategories || search.Length < ValidSearchLength;
                }
                
                if (hasCategoryFilter)
                {
                    // Membership is tested against ViewSettings.SelectedCategories, which includes
                    // child categories, not only the checked ones.
                    show = ViewSettings.SelectedCategories.Contains(item.SoftwareCategoryId);

                    if (!show)
                    {
                        return false;
                    }
                }

                if (SelectedInstallTypeFilter > 0)
                {
                    // Filter value 2 requires IsPortable true. Value 1, or any other positive
                    // value, requires IsPortable false.
                    show = item.IsPortable == (SelectedInstallTypeFilter == 2);

                    if (!show)
                    {
                        return false;
                    }
                }

                if (SelectedIsInstalledFilter > 0)
                {
                    // This is the last test, so its result is returned as it stands.
                    show = item.IsInstalled == (SelectedIsInstalledFilter == 1);
                }
            }

            return show;
        };
    }

    /// <summary>
    /// Fetches the listing of online software, setting the software entries on each category level
    /// </summary>
    private async Task GetOnlineSoftware(CancellationToken ct)
    {
        // Errors are reported through SetError rather than thrown, so RefreshView still goes on to
        // the filter pass after a failed fetch.
        Logger.LogDebug("GetOnlineSoftware");

        try
        {
            SetInfo("Getting software list from server...");

            // With AutoSortAppsByUpdates on, packages whose status is Working are placed first.
            SetApps(await GetOnlineApps(ct), Settings.AutoSortAppsByUpdates);

            SetInfo($"{Apps.Count} apps available");
        }
        catch (Exception ex)
        {
            SetError("Error populating software", ex);
        }
    }

    #endregion

    #region Methods and handlers

    /// <summary>
    /// Events from the installed apps list only recompute non-portable packages. The portable
    /// handlers below recompute portable ones.
    /// </summary>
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
    /// Takes a snapshot of the local list as a List before updating. It skips packages that are
    /// busy or have no installer. A package whose SelectedInstall is null matches neither true nor
    /// false, so it is never updated here.
    /// </summary>
    private void SetAppsIsInstalled(bool isPortable)
    {
        try
        {
            IList<IUpdateSWInstallerViewModel> localApps = isPortable
                ? PortableAppsVM.Apps.Cast<IUpdateSWInstallerViewModel>().ToList()
                : InstalledAppsVM.Apps.Cast<IUpdateSWInstallerViewModel>().ToList();

            foreach (var app in Apps.Where(x => !x.IsBusy && x.HasSoftwareInstaller && x.SelectedInstall?.IsPortable == isPortable))
            {
                app.SetIsInstalled(localApps);
            }
        }
        catch (Exception ex)
        {
            SetError(ex);
        }
    }

    #endregion

    #region SWAppsViewModelBase

    protected override string SystemRestoreDescription => ProductName + " Install";

    /// <summary>
    /// Does nothing unless ApplyUpdatesAsync is running. It marks the packages still in Working
    /// status as cancelled.
    /// </summary>
    protected override void OnCancelling()
    {
        if (!IsApplyingUpdates)
        {
            return;
        }

        foreach (var update in AppsToUpdate.Where(x => x.SWStatus.Status == SWPackageStatus.Working))
        {
            update.SWStatus.SetSWCancelled();
        }
    }

    /// <summary>
    /// Orders by name, then by version, platform and beta descending, with non-portable before
    /// portable. The status sort is applied last as a new primary key; LINQ ordering is stable, so
    /// the name order is kept inside the Working and non-Working groups.
    /// </summary>
    public override List<SWPackageViewModel> GetOrderApps(IEnumerable<SWPackageViewModel> list, bool byStatus)
    {
        Logger.LogDebug("OrderApps");

        var orderedEnumerable = list
            .OrderBy(x => x.AppDisplayName)
            .ThenByDescending(x => x.SelectedInstall?.AppDisplayVersion)
            .ThenByDescending(x => x.SelectedInstall?.Platforms)
            .ThenByDescending(x => x.SelectedInstall?.IsBeta)
            .ThenBy(x => x.SelectedInstall?.IsPortable);

        if (byStatus)
        {
            orderedEnumerable = orderedEnumerable.OrderByDescending(x => x.SWStatus.Status == SWPackageStatus.Working);
        }

        return orderedEnumerable.ToList();
    }

    /// <summary>
    /// Runs on the UI thread, because command CanExecute notifications and property changes are
    /// raised to bound controls.
    /// </summary>
    public override void UpdateToolButtonsCanExecute()
    {
        WpfHelper.Invoke(() =>
        {
            OnPropertyChanged(nameof(IsImporting));
            OnPropertyChanged(nameof(IsImportPopupOpen));

            ApplyUpdatesCommand.NotifyCanExecuteChanged();
            ApplySingleUpdateCommand.NotifyCanExecuteChanged();
            CancelCommand.NotifyCanExecuteChanged();
            CategoryToggleCheckedCommand.NotifyCanExecuteChanged();
            CategorySelectCommand.NotifyCanExecuteChanged();
            CheckAllCategoriesCommand.NotifyCanExecuteChanged();
            ClearCategoriesCommand.NotifyCanExecuteChanged();
            ImportAppsListCommand.NotifyCanExecuteChanged();
            RefreshAppsCommand.NotifyCanExecuteChanged();
        });
    }

    /// <summary>
    /// A refresh while importing only leaves import mode. The IsImporting setter then reloads the
    /// full list itself. Otherwise the fetch and the filter pass run on the thread pool.
    /// </summary>
    protected override Task RefreshView(CancellationToken ct)
    {
        if (IsImporting)
        {
            IsImporting = false;
            return Task.CompletedTask;
        }

        return Task.Run(async () =>
        {
            await GetOnlineSoftware(ct);

            await FilterAppsAsync();
        }, ct);
    }

    public override void OnRefreshingChanged()
    {
        UpdateToolButtonsCanExecute();
    }

    /// <summary>
    /// Returns an empty list when the cache cannot be filled or throws, so callers never receive
    /// null.
    /// </summary>
    private async Task<List<SWPackageViewModel>> GetOnlineApps(CancellationToken ct)
    {
        try
        {
            if (!await SWInstallsCache.EnsureGotSoftwareAsync(ct))
            {
                return new List<SWPackageViewModel>(0);
            }
        }
        catch (Exception ex)
        {
            SetError("Error getting software from server", ex, null);
            return new List<SWPackageViewModel>(0);
        }

        // group by AppDisplayName and then by version
        var appsByName = SWInstallsCache.SoftwareInstalls.GroupBy(c => new
        {
            c.AppDisplayName,
            c.IsPortable,
            c.AppDisplayVersion, 
            c.IsBeta, 
            c.IsCurrentUserOnly, 
            c.IsMsi
        }).ToList();

        // Each group holds the installers that share name, portable flag, version, beta flag,
        // current-user flag and MSI flag. Platform is not in the key, so the x86 and x64
        // installers of one version become a single package.
        var result = new List<SWPackageViewModel>(appsByName.Count);

        foreach (var appGroup in appsByName)
        {
            // Read before the try so the error message can name the installer that failed.
            var firstSW = appGroup.First();
            try
            {
                var converted = ConvertToOnlineApp(appGroup);
                result.Add(converted);

                // Installed state is set as each package is built, before the list is ordered.
                SetIsInstalled(converted);
            }
            catch (Exception ex)
            {
                SetError("Error adding software " + firstSW.AppDisplayNameAndVersion, ex);
            }
        }

        // Packages that failed to convert are left out of the result; the rest are ordered by
        // GetOrderApps.
        return GetOrderApps(result, Settings.AutoSortAppsByUpdates);
    }

    /// <summary>
    /// Reads the cache's categories and license types and the 32-bit and language preferences on
    /// each call, so a conversion always uses the current settings.
    /// </summary>
    private SWPackageViewModel ConvertToOnlineApp(IEnumerable<SWInstaller> installs)
    {
        var categories = SWInstallsCache.Categories;
        var licenseTypes = SWInstallsCache.LicenseTypes;

        var prefer32Bit = Settings.Prefer32Bit;
        var preferredAppLanguage = Settings.PreferredAppLanguage;

        return installs.GetSWPackageVM(Settings, categories, licenseTypes,
            prefer32Bit, preferredAppLanguage);
    }

    public List<SWLicenseType> LicenseTypes
    {
        get => _licenseTypes;
        set => SetProperty(ref _licenseTypes, value);
    }

    public LicenseTypeEnum SelectedLicenseTypeId
    {
        get => _selectedLicenseTypeId;
        set
        {
            SetProperty(ref _selectedLicenseTypeId, value);
            // Stored as a short; GetViewSettings restores it only when it is positive.
            ViewSettings.LicenseType = (short)value;
            FilterAppsAsync();
        }
    }

    #endregion

    /// <summary>
    /// Checks every saved category id that still exists in Categories. Ids with no matching
    /// category are ignored.
    /// </summary>
    public void InitViewCategories()
    {
        // init the have filter preference
        foreach (var selectedCategoryId in ViewSettings.SelectedCategories)
        {
            var category = Categories.SingleOrDefault(x => x.SoftwareCategoryId == selectedCategoryId);
            if (category != null)
            {
                category.IsChecked = true;
            }
        }

        // do NOT move this from here, filter apps once
        FilterApps();
    }

    #region Categories

    private bool _isRefreshCategory;
    /// <summary>
    /// Serves as the re-entry guard for FilterAppsAsync and disables the category and refresh
    /// commands while set. It also shows the wait cursor on the UI thread.
    /// </summary>
    public bool IsRefreshCategory
    {
        get => _isRefreshCategory;
        set
        {
            SetProperty(ref _isRefreshCategory, value);
            UpdateToolButtonsCanExecute();

            WpfHelper.Invoke(() =>
                Mouse.OverrideCursor = value ? Cursors.Wait : null,
                DispatcherPriority.Normal);
        }
    }

    private List<SWCategoryModel> _categories = new List<SWCategoryModel>();
    /// <summary>
    /// InitViewCategories runs only while the previous list was empty, so saved selections are
    /// applied on the first load and not on later reloads.
    /// </summary>
    public List<SWCategoryModel> Categories
    {
        get => _categories;
        set
        {
            var orgHadCategories = _categories.Count > 0;
            SetProperty(ref _categories, value);

            if (!orgHadCategories)
            {
                // initial load, do it once
                InitViewCategories();
            }
        }
    }

    /// <summary>
    /// Rebuilt on every access; callers that read it in a loop each get a new list.
    /// </summary>
    private List<SWCategoryModel> CheckedCategories => Categories.Where(x => x.IsChecked).ToList();

    /// <summary>
    /// Example: with category 5 checked and cache categories 12 and 13 having parent 5, this yields
    /// 5, 12 and 13. Duplicates are removed, and ids of zero or less are dropped.
    /// </summary>
    private List<int> SelectedCategoryIds
    {
        get
        {
            var selectedCategoryIds = CheckedCategories.Select(x => x.SoftwareCategoryId).ToList();
            selectedCategoryIds.AddRange(SWInstallsCache.Categories
                    .Where(x => selectedCategoryIds.Contains(x.ParentCategoryId))
                    .Select(x => x.SoftwareCategoryId));

            return selectedCategoryIds.Distinct().Where(x => x > 0).ToList();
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
    /// Unchecks every category and filters at once on the calling thread, not through
    /// FilterAppsAsync.
    /// </summary>
    public RelayCommand ClearCategoriesCommand => _clearCategoriesCommand ??= new RelayCommand(() =>
    {
            foreach (var c in CheckedCategories)
            {
                c.IsChecked = false;
            }

            FilterApps();
        },
        () => IsRefreshCategory == false && IsBusy == false);

    private RelayCommand? _checkAllCategoriesCommand;
    /// <summary>
    /// Checks every category that is not yet checked, then filters at once on the calling thread.
    /// </summary>
    public RelayCommand CheckAllCategoriesCommand => _checkAllCategoriesCommand ??= new RelayCommand(() =>
    {
            foreach (var category in Categories.Where(x => x.IsChecked == false))
            {
                category.IsChecked = true;
            }

            FilterApps();
        },
        () => IsRefreshCategory == false && IsBusy == false);

    private RelayCommand? _categoryToggleCheckedCommand;
    /// <summary>
    /// The category checkbox has already changed by the time this runs; the command only
    /// re-filters.
    /// </summary>
    public RelayCommand CategoryToggleCheckedCommand => _categoryToggleCheckedCommand ??= new RelayCommand(async () =>
    {
        await CategoryToggleChecked();
    },
        () => IsRefreshCategory == false && IsBusy == false);

    /// <summary>
    /// Clears any search text, so the new category choice is not narrowed by an old search.
    /// </summary>
    private async Task CategoryToggleChecked()
    {
        await FilterAppsAsync(!string.IsNullOrEmpty(SearchText));
    }

    private RelayCommand<SWCategoryModel>? _categorySelectCommand;
    public RelayCommand<SWCategoryModel> CategorySelectCommand => _categorySelectCommand ??= new RelayCommand<SWCategoryModel>(async (category) =>
        {
            await OnCategorySelect(category!);
        },
        (category) => IsBusy == false && IsRefreshCategory == false);

    /// <summary>
    /// Leaves only the given category checked, compared by reference, then re-filters with the
    /// search text cleared.
    /// </summary>
    private async Task OnCategorySelect(SWCategoryModel category)
    {
        foreach (var parent in Categories)
        {
            parent.IsChecked = parent == category;
        }

        await FilterAppsAsync(!string.IsNullOrEmpty(SearchText));
    }

    #endregion

    #region GridView Commands

    /// <summary>
    /// Sums the download sizes of checked packages that have an installer. A missing size counts as
    /// zero.
    /// </summary>
    public override string CheckedDownloadFileSize => ((ulong)CheckedApps
                                                           .Where(x => x.HasSoftwareInstaller)
                                                           .Sum(x => x.SelectedInstall?.DownloadSize ?? 0))
        .ToFileSize();

    /// <summary>
    /// Only checked packages that have an installer can be installed, matching the selection used
    /// by ApplyUpdatesAsync.
    /// </summary>
    protected override void OnCheckedAppsChange()
    {
        CheckedAppsToInstall = CheckedApps.Where(x => x.HasSoftwareInstaller).ToList();
    }


    private RelayCommand? _refreshAppsCommand;
    public RelayCommand RefreshAppsCommand => _refreshAppsCommand ??= new RelayCommand(RefreshAppsInView, 
        () => IsRefreshCategory == false && IsBusy == false);

    /// <summary>
    /// Refreshes the values each package shows without fetching the list again.
    /// </summary>
    private void RefreshAppsInView()
    {
        foreach (var app in Apps)
        {
            app.RefreshAppValues();
        }
    }

    /// <summary>
    /// Clears the search text before the busy check, so it is cleared even when the filter pass is
    /// skipped. The finally block resets IsRefreshCategory, so a failed pass does not block later
    /// ones.
    /// </summary>
    private async Task FilterAppsAsync(bool resetSearchText = false)
    {
        if (resetSearchText && !string.IsNullOrEmpty(SearchText))
        {
            SearchText = string.Empty;

            OnPropertyChanged(nameof(SearchText));
        }

        if (IsRefreshCategory || IsBusy)
        {
            return;
        }

        IsRefreshCategory = true;

        try
        {
            await Task.Run(FilterApps);
        }
        catch (Exception ex)
        {
            SetError("Error refreshing apps", ex);
        }
        finally
        {
            IsRefreshCategory = false;
        }
    }

    #endregion

    #region Buttons (toolbar)

    
    private void SetTooltipUpdates()
    {
    }

    #region ApplyUpdates

    /// <summary>
    /// Returns 0 without doing anything when no checked package has an installer. Otherwise a
    /// download task and, with InstallAfterDownload, an install loop run at the same time and share
    /// the appsToInstall list.
    /// </summary>
    protected override async Task<int> ApplyUpdatesAsync(CancellationToken ct, bool silent, bool autoApplyAllUpdates = false)
    {
        AppsToUpdate = CheckedApps.Where(x => x.HasSoftwareInstaller).ToList();
        if (AppsToUpdate.Count == 0)
        {
            return 0;
        }

        // Set by the download task when every download has been tried; the install loop reads it
        // to know when to stop.
        var downloadsCompleted = false;
        return await Task.Run(async () =>
        {
            // Read on the UI thread. The window is minimized only outside auto-apply, with
            // MinimizeOnInstall on and when it is not already minimized; the finally block uses
            // the saved state to restore it.
            var orgWindowsState = WindowState.Normal;
            WpfHelper.Invoke(() =>
            {
                if (Application.Current?.MainWindow != null)
                {
                    orgWindowsState = Application.Current.MainWindow.WindowState;
                    if (!autoApplyAllUpdates && Settings.MinimizeOnInstall && orgWindowsState != WindowState.Minimized)
                    {
                        Application.Current.MainWindow.WindowState = WindowState.Minimized;
                    }
                }
            });


            var systemRestoreDescription = ProductName + " - Install Software";
            try
            {
                SetTooltipStatus($"Applying {AppsToUpdate.Count} applications...");
                SetInfo($"Applying {AppsToUpdate.Count} applications...");
                // Paired with EndSystemRestorePoint in the finally block, so the restore point is
                // ended on success, failure and cancellation.
                StartSystemRestorePoint(systemRestoreDescription);

                List<SWPackageViewModel> appsToInstall = new();

                var processedCount = 0;

                // Every package is marked as waiting before any download starts. Downloads then
                // run one at a time in list order.
                var downloadTask = Task.Run(async () =>
                {
                    foreach (var update in AppsToUpdate)
                    {
                        update.SWStatus.SetStatus(SWPackageStatus.Working, "Waiting to download...");
                    }

                    if (Settings.AutoSortAppsByUpdates)
                    {
                        OnSortAppsByStatus();
                    }

                    foreach (var update in AppsToUpdate)
                    {
                        SetInfo($"Applying {++processedCount} / {AppsToUpdate.Count} applications...");

                        ct.ThrowIfCancellationRequested();

                        // A failed download is not queued, so that package is neither installed
                        // nor counted.
                        if (await update.DownloadAsync(Settings.DownloadLocation, Settings.ServiceUrl, Logger, ct))
                        {
                            lock (appsToInstall)
                            {
                                appsToInstall.Add(update);
                            }

                            if (Settings.InstallAfterDownload)
                            {
                                update.SWStatus.SetStatus(SWPackageStatus.Working, "Downloaded, waiting to install...");
                            }
                        }

                        ct.ThrowIfCancellationRequested();
                    }

                    downloadsCompleted = true;
                }, ct);

                // Installs run alongside downloads. Once a second, everything downloaded so far is
                // installed in order. With three apps, the first can install while the second
                // downloads. The loop ends once downloads are finished and the queue is empty.
                if (Settings.InstallAfterDownload)
                {
                    // Wait for each app download to complete, then install
                    while ((!downloadsCompleted && !downloadTask.IsCompleted) || appsToInstall.Count > 0)
                    {
                        await Task.Delay(1000, ct);

                        ct.ThrowIfCancellationRequested();

                        // appsToInstall is also added to by the download task under a lock. Here
                        // the index is stepped back after each removal so the loop stays on the
                        // same slot.
                        for (var i = 0; i < appsToInstall.Count; i++)
                        {
                            SWPackageViewModel appInstall;
                            lock (appsToInstall)
                            {
                                appInstall = appsToInstall[i];
                            }
                            if (await InstallAsync(appInstall, silent, ct))
                            {
                                // Only successfully installed packages are unchecked, so failed
                                // ones stay selected for another try.
                                appInstall.IsChecked = false;
                            }

                            lock (appsToInstall)
                            {
                                appsToInstall.RemoveAt(i--);
                            }

                            ct.ThrowIfCancellationRequested();
                        }
                    }

                    // Awaiting the finished task rethrows any exception the download task raised.
                    await downloadTask;
                }
                else
                {
                    await downloadTask;
                }

                SetInfo($"Applying {AppsToUpdate.Count} applications completed");

                // With InstallAfterDownload the loop has emptied appsToInstall, so this returns 0.
                // Otherwise it is the number of successful downloads.
                return appsToInstall.Count;
            }
            catch (Exception)
            {
                // Cancellation is turned into a warning and a result of 0, after packages still
                // Working are marked cancelled. Any other exception is rethrown to the caller.
                if (ct.IsCancellationRequested)
                {
                    SetWarn("Applying applications cancelled");

                    foreach (var update in AppsToUpdate.Where(x => x.SWStatus.Status == SWPackageStatus.Working))
                    {
                        update.SWStatus.SetSWCancelled();
                    }

                    return 0;
                }

                throw;
            }
            finally
            {
                EndSystemRestorePoint(systemRestoreDescription);
                SetTooltipUpdates();

                // The window is restored only when it was not minimized before the call;
                // auto-apply runs leave it alone.
                if (!autoApplyAllUpdates)
                {
                    WpfHelper.Invoke(() =>
                    {
                        if (Settings.MinimizeOnInstall)
                        {
                            if (orgWindowsState != WindowState.Minimized && Application.Current?.MainWindow != null)
                            {
                                Application.Current.MainWindow.WindowState = orgWindowsState;
                            }
                        }
                    });
                }
            }
        }, ct);
    }

    /// <summary>
    /// Downloads one package and, with InstallAfterDownload, installs it. Failures and cancellation
    /// are reported as status messages rather than thrown.
    /// </summary>
    protected override async Task ApplySingleUpdateAsync(CancellationToken ct,
        SWPackageViewModel app, bool silent)
    {
        var systemRestoreDescription = ProductName + " - Apply " + app.AppDisplayName;
        try
        {
            SetTooltipStatus("Applying software...");

            await Task.Run(async () =>
            {
                SetInfo("Applying " + app.AppDisplayName + "...");
                StartSystemRestorePoint(systemRestoreDescription);
                ct.ThrowIfCancellationRequested();
                var applied = await app.DownloadAsync(Settings.DownloadLocation, Settings.ServiceUrl, Logger, ct);
                if (applied && Settings.InstallAfterDownload)
                {
                    applied = await InstallAsync(app, silent, ct);
                }

                // Checked after the work has finished, so a cancellation during a download reports
                // "cancelled" rather than "failed".
                if (ct.IsCancellationRequested)
                {
                    SetInfo("Applying " + app.AppDisplayName + " cancelled");
                    return;
                }
                SetInfo(applied
                    ? "Applying " + app.AppDisplayName + " completed"
                    : "Applying " + app.AppDisplayName + " failed");
            }, ct);
        }
        catch (Exception ex)
        {
            // Compared with CancellationToken.None first, so an error is reported as an error when
            // no real token was passed.
            if (ct != CancellationToken.None && ct.IsCancellationRequested)
            {
                SetWarn("Applying software cancelled");
            }
            else
            {
                SetError(ex);
            }
        }
        finally
        {
            EndSystemRestorePoint(systemRestoreDescription);
            SetTooltipUpdates();
        }
    }

    /// <summary>
    /// Builds the install options from the downloaded file's path under DownloadLocation, with a
    /// null IsMsi treated as false. Portable installs are copied or extracted to ExecPath; the
    /// others run their installer. Exceptions become false.
    /// </summary>
    protected override async Task<bool> InstallAsync(SWPackageViewModel app, bool silent, CancellationToken ct)
    {
        var install = app.SelectedInstall!;

        var installOptions = new SWInstallOptions(install.SoftwareInstaller
            .GetDownloadFileName(Settings.DownloadLocation), 
            silent, install.SoftwareInstaller.IsMsi ?? false, 
            install.SoftwareInstaller.IsCurrentUserOnly, false, 
            install.ExecPath, install.InstallOptions.ForceUninstall, Settings);

        try
        {
            var r = install.IsPortable ?
                await app.CopyOrExtractAsync(install.ExecPath, installOptions, ct, Logger) :
                await app.InstallAsync(install.ExecPath, installOptions, ct,
                    Logger);

            return r;
        }
        catch (Exception ex)
        {
            SetError(ex);
            return false;
        }
    }

    /// <summary>
    /// A package without an installer is marked as an issue and is not compared with any list. A
    /// null SelectedInstall makes the non-portable test false, so such a package is checked against
    /// the portable list.
    /// </summary>
    private void SetIsInstalled(SWPackageViewModel appInstall)
    {
        try
        {
            if (!appInstall.HasSoftwareInstaller)
            {
                appInstall.SWStatus.StatusText = "Currently Unavailable";
                appInstall.SWStatus.Status = SWPackageStatus.Issue;
            }
            else
            {
                if (appInstall.SelectedInstall?.IsPortable == false)
                {
                    appInstall.SetIsInstalled(InstalledAppsVM.Apps);
                }
                else
                {
                    appInstall.SetIsInstalled(PortableAppsVM.Apps);
                }
            }
        }
        catch (Exception ex)
        {
            SetError(ex);
        }
    }

    #endregion

    #endregion

    #region Imports

    /// <summary>
    /// The setter raises no property change itself; UpdateToolButtonsCanExecute raises it.
    /// Switching import off starts a background reload of the full list with no cancellation token.
    /// </summary>
    private bool _isImporting;
    public bool IsImporting
    {
        get => _isImporting;
        private set
        {
            if (_isImporting == value) return;

            _isImporting = value;

            CategoriesVisible = (!value).ToVisibility();

            if (!_isImporting)
            {
                // when setting IsImporting to false, returns to all the apps
                _ = Task.Run(async () =>
                {
                    await GetOnlineSoftware(CancellationToken.None);
                });
            }
        }
    }

    private Visibility _categoriesVisible;

    public Visibility CategoriesVisible
    {
        get => _categoriesVisible;
        private set => SetProperty(ref _categoriesVisible, value);
    }

    private bool _isImportPopupOpen;
    public bool IsImportPopupOpen
    {
        get => _isImportPopupOpen;
        set => SetProperty(ref _isImportPopupOpen, value);
    }


    /// <summary>
    /// Exports only packages with a selected installer, sorted by name.
    /// </summary>
    protected override void ExportListToCsv(IEnumerable<SWPackageViewModel> list, string fileName, bool append)
    {
        list.Where(x => x.SelectedInstall?.SoftwareInstaller != null)
            .Select(x => x.SelectedInstall!.SoftwareInstaller)
            .ToList()
            .OrderBy(x => x.AppDisplayName)
            .ExportListToCsv(fileName, append);
    }

    private RelayCommand? _importAppsListCommand;
    public RelayCommand ImportAppsListCommand => _importAppsListCommand ??= new RelayCommand(async () =>
    {
        await OnImportAppsListAsync();
    },
        () => IsBusy == false);

    #endregion

    #region Filter Commands

    public override string ToolbarUpdatesText => $"Selected: {CheckedApps.Count}, Download Size: {CheckedDownloadFileSize}";

    /// <summary>
    /// Shows a file picker, reads one line per app, and matches each line against a fresh package
    /// list. The matches replace the displayed list in import mode, with uninstalled apps checked
    /// for install. The finally block clears IsRefreshing and refreshes the shown values whatever
    /// happens.
    /// </summary>
    private async Task OnImportAppsListAsync()
    {
        try
        {
            IsImportPopupOpen = false;
            var fileName = Settings.AppViewSettings.LastExportFile;

            var dialog = new OpenFileDialog
            {
                AddExtension = true,
                DefaultExt = ".csv",
                Filter = "Supported files (*.csv;*.xlsx)|*.csv;*.xlsx|Comma separated CSV file (*.csv)|*.csv|Excel file (*.xlsx)|*.xlsx",
                Title = "Import applications...",
                FileName = fileName
            };

            // Opens the dialog in the folder of the last export file.
            if (!string.IsNullOrEmpty(fileName))
            {
                dialog.InitialDirectory = fileName.GetDirectoryPath();
            }

            if (dialog.ShowDialog(Application.Current?.MainWindow) != true) return;

            // Import mode is set before loading, so the filter skips the license, category and
            // install tests while imported apps are shown.
            IsImporting = true;
            IsRefreshing = true;

            List<string> lines;
            // Files that do not end in csv are read through the Excel importer from the sheet
            // named Apps, as comma-joined lines.
            if (dialog.FileName.EndsWithX("csv"))
            {
                lines = File.ReadLines(dialog.FileName).ToList();
            }
            else
            {
                lines = Importer.ImportAsCommaLines(dialog.FileName, "Apps");
            }

            SetInfo($"Preparing importing {lines.Count} applications...");
            ClearChecked();

            // Matched against a freshly built list from the cache, not the filtered view, so every
            // available app can be found.
            var orgApps = await GetOnlineApps(CancellationToken.None);

            var installApps = new List<SWPackageViewModel>();

            foreach (var line in lines)
            {
                LocalApp localApp = new LocalApp(line);

                if (orgApps.GetMatch(
                    localApp,
                    out SWPackageInstallModel? sw,
                    Settings.IncludeBetas) is not SWPackageViewModel app)
                {
                    Logger.LogInformation("App not found: " + localApp.AppName);
                    continue;
                }

                // When the package matches but no specific install does, the package's first
                // install is used.
                if (sw == null)
                {
                    sw = app.PackageInstalls.First();
                    app.SetWarning("Exact App not found but will this");
                }

                // A line matching an app already imported is skipped when no specific install
                // matched or the platform is the same. A different platform gets a new package
                // built from the earlier package's installers, so the x86 and x64 lines of one app
                // give two entries.
                if (installApps.GetMatch(
                    localApp,
                    out var appInstall,
                    Settings.IncludeBetas) is SWPackageViewModel previousApp)
                {
                    if (appInstall == null || previousApp.SelectedInstall?.Platforms == appInstall.Platforms)
                    {
                        continue;
                    }

                    app = ConvertToOnlineApp(previousApp.PackageInstalls.Select(x => x.SoftwareInstaller));
                    sw = appInstall;
                }

                app.SetSelectedInstall(sw);

                installApps.Add(app);

                // Only apps that are not installed yet are checked for install.
                app.IsChecked = app.IsInstalled == false;
            }

            // When nothing matched, the method returns here and import mode stays on.
            if (installApps.Count == 0)
            {
                SetWarn("No applications to import!");
                MessageBoxExtensions.ShowWarningBox("No applications to import!", "Import applications");
                return;
            }

            SelectedApp = null;

            SetApps(installApps, false, true);

            SearchText = string.Empty;
            SetInfo($"Import {installApps.Count} applications completed");
            // The popup is opened only after a successful import.
            IsImportPopupOpen = true;
        }
        catch (Exception ex)
        {
            SetError(ex);
        }
        finally
        {
            IsRefreshing = false;

            foreach (var app in Apps)
            {
                app.RefreshAppValues();
            }
        }
    }

    #endregion
}
