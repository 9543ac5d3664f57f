/*
 * Declares the contract for view models that list items, check them for updates and act on them.
 * TItem must be a class that is also the model type, checkable and an update installer view model,
 * so one object serves as both data and row. Members cover local cache loading and saving, and
 * update counts split into minor and major with matching Visibility values. Further members
 * provide commands for checking, submitting, uninstalling and sorting, plus refreshing the list
 * and removing items from it.
 */
using CommunityToolkit.Mvvm.Input;
using FENDANIA.App.Models;
using FENDANIA.Models.Shared;
using System.Windows;

namespace FENDANIA.App.UI.ViewModels
{
    public interface IUpdateAppsViewModelBase<TItem, TModel> : ISWAppsViewModelBase<TItem>
       where TItem : class, TModel, FENDANIA.Models.Shared.ICheckable, IUpdateSWInstallerViewModel
       where TModel : class
    {

        #region Properties
        bool HideRelatedApps { get; }
        bool UseLocalCache { get; }
        string CachedAppsFilePath { get; }
        /// <summary>
        /// Load and save are separate asynchronous calls, and nothing here orders them or links
        /// them to UseLocalCache.
        /// </summary>
        Task GetAppsLocalAsync();
        Task SaveAppsLocalAsync();
        void RefreshUpdate(TItem app);
        bool IsMonitoringEnabled { get; set; }
        void RefreshUpdatesCount();
        List<TItem> AppsWithUpdates { get; }
        string BadgeUpdateTooltip { get; }
        /// <summary>
        /// This count is nullable, unlike the other counts, so an implementation can return no
        /// value instead of a number.
        /// </summary>
        int? NullTotalUpdatesCount { get; }
        int TotalUpToDateCount { get; }
        int TotalMatchCount { get; }
        int MinorUpdatesCount { get; }
        bool HasOnlyMinorUpdates { get; }
        bool HasAnyMinorUpdates { get; }
        /// <summary>
        /// Each Visibility member pairs with the bool declared just above it, for WPF binding.
        /// </summary>
        Visibility HasAnyMinorUpdatesVisible { get; }
        bool HasAnyMajorUpdates { get; }
        Visibility HasAnyMajorUpdatesVisible { get; }
        bool IsAllUpToDate { get; }
        Visibility IsAllUpToDateVisible { get; }
        int MajorUpdatesCount { get; }
        List<TItem> CheckedAppsWithUpdates { get; }

        /// <summary>
        /// ProgramsSize
        /// </summary>
        string CheckedProgramsSize { get; }
        bool HasUpdatesBeenChecked { get; }
        Visibility HasUpdatesBeenCheckedVisible { get; }

        /// <summary>
        /// IsCheckingUpdates
        /// </summary>
        bool IsCheckingUpdates { get; }

        /// <summary>
        /// IsUninstalling
        /// </summary>
        bool IsUninstalling { get; set; }
        #endregion

        #region Commands

        /// <summary>
        /// SetUpdatesCheckedCommand
        /// </summary>
        RelayCommand SetUpdatesCheckedCommand { get; }

        /// <summary>
        /// CheckUpdatesCommand
        /// </summary>
        RelayCommand CheckUpdatesCommand { get; }

        /// <summary>
        /// OnCheckUpdatesAsync
        /// </summary>
        Task OnCheckUpdatesAsync(CancellationToken ct, bool disableNotify = false);

        /// <summary>
        /// SubmitApp
        /// </summary>
        RelayCommand SubmitAppCommand { get; }

        /// <summary>
        /// UninstallApp
        /// </summary>
        RelayCommand UninstallCommand { get; }

        Task<int> AutoInstallUpdates();
        #endregion

        /// <summary>
        /// Both lists are optional, and passing null leaves the choice of source to the
        /// implementation.
        /// </summary>
        void RefreshUpdates(List<TItem>? appList = null, List<SWInstaller>? appUpdates = null);
        int SelectedAppsFilter { get; set; }
        void RemoveApp(TItem app, bool setStatus);
        void RefreshAppsList(bool sortList);
        void SetUpdatesChecked();
        Task OpenSubmitAppAsync(TItem appVM);
        RelayCommand SortAppsByStatusCommand { get; }
    }
}
