/*
 * Declares the contract for a view model that browses SWPackageViewModel rows. It builds on the
 * shared apps-list base and adds category, install-type and license filters, search and import
 * commands, and state for a query whose results arrive in batches.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.Input;
using ZalnoRia.Core.WPF.DataTypes;
using FENDANIA.App.Models;
using FENDANIA.Models.Shared;

namespace FENDANIA.App.UI.ViewModels;

public interface IBrowseAppsViewModel : ISWAppsViewModelBase<SWPackageViewModel>
{
    BrowseAppsViewSettings ViewSettings { get; }
    /// <summary>
    /// Both filters are plain ints, unlike the license filter, which uses LicenseTypeEnum.
    /// </summary>
    int SelectedCategoryFilter { get; set; }
    int SelectedInstallTypeFilter { get; set; }
    List<SWLicenseType> LicenseTypes { get; set; }
    LicenseTypeEnum SelectedLicenseTypeId { get; set; }
    List<SWCategoryModel> Categories { get; set; }
    RelayCommand CategoryToggleCheckedCommand { get; }
    RelayCommand<SWCategoryModel> CategorySelectCommand { get; }
    SWCategoryModel SelectedCategory { get; set; }
    RelayCommand ClearCategoriesCommand { get; }
    RelayCommand CheckAllCategoriesCommand { get; }
    RelayCommand ImportAppsListCommand { get; }
    bool IsImportPopupOpen { get; set; }
    RelayCommand SearchCommand { get; }
    RelayCommand RetryQueryCommand { get; }
    RelayCommand LoadEarlierResultsCommand { get; }
    /// <summary>
    /// These members are get-only through this interface, so callers can read the query, result and
    /// batch-loading state but cannot change it.
    /// </summary>
    bool CanEditQuery { get; }
    bool HasPendingEdits { get; }
    bool IsSearchTextTooShort { get; }
    BrowseResultState ResultState { get; }
    bool IsReplacingResults { get; }
    bool HasQueryFailed { get; }
    bool IsLoadingMore { get; }
    bool HasLoadMoreFailed { get; }
    bool IsEndOfResults { get; }
    int LoadedResultCount { get; }
    int SelectedCount { get; }
    /// <summary>
    /// RequestNextBatch is a plain void method next to the command properties, so code can ask for
    /// more results without going through a RelayCommand.
    /// </summary>
    void RequestNextBatch();
}
