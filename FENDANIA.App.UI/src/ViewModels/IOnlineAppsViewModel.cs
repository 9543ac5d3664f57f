/*
 * Extends the shared apps view-model contract over SWPackageViewModel items. It adds filter
 * selections, license types and categories, commands for categories, list import and refresh, and
 * a flag for the import popup.
 */
using CommunityToolkit.Mvvm.Input;
using FENDANIA.App.Models;
using FENDANIA.Models.Shared;

namespace FENDANIA.App.UI.ViewModels
{
    public interface IOnlineAppsViewModel : ISWAppsViewModelBase<SWPackageViewModel>
    {
        #region properties
        OnlineAppsViewSettings ViewSettings { get; }
        /// <summary>
        /// The three filter selections are plain integers, and the interface fixes no range, so the
        /// meaning of each value rests with the implementation.
        /// </summary>
        int SelectedCategoryFilter { get; set; }
        int SelectedInstallTypeFilter { get; set; }
        int SelectedIsInstalledFilter { get; set; }
        List<SWLicenseType> LicenseTypes { get; set; }
        LicenseTypeEnum SelectedLicenseTypeId { get; set; }
        List<SWCategoryModel> Categories { get; set; }
        bool IsRefreshCategory { get; set; }
        RelayCommand CategoryToggleCheckedCommand { get; }
        /// <summary>
        /// Unlike the toggle command, this command receives the category it acts on as its
        /// parameter.
        /// </summary>
        RelayCommand<SWCategoryModel> CategorySelectCommand { get; }
        SWCategoryModel SelectedCategory { get; set; }
        #endregion

        #region commands
        /// <summary>
        /// ClearCategories
        /// </summary>
        RelayCommand ClearCategoriesCommand { get; }

        /// <summary>
        /// CheckAllCategories
        /// </summary>
        RelayCommand CheckAllCategoriesCommand { get; }

        /// <summary>
        /// ImportList
        /// </summary>
        RelayCommand ImportAppsListCommand { get; }

        /// <summary>
        /// RefreshApps
        /// </summary>
        RelayCommand RefreshAppsCommand { get; }

        #endregion
        bool IsImportPopupOpen { get; set; }
    }
}
