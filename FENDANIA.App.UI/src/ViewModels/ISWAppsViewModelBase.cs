/*
 * Declares the base contract for app-list view models. It covers the item collection and its
 * ICollectionView, filtering and search text, checked-item commands, refresh and cancel, applying
 * updates, and list export.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using ZalnoRia.Core.WPF.DataTypes;
using FENDANIA.App.Models;

namespace FENDANIA.App.UI.ViewModels;

/// <summary>
/// TItem is limited to reference types that implement ICheckable, and any implementation must also
/// be disposable because the interface extends IDisposable.
/// </summary>
public interface ISWAppsViewModelBase<TItem>: IAppRowHost, IDisposable where TItem : class, ICheckable
{
    bool IsRefreshing { get; set; }
    ICollectionView View { get; }
    ConcurrentObservableCollection<TItem> Apps { get; }
    ICollection<TItem> GetFilteredItems();
    TItem? SelectedApp { get; set; }
    List<TItem> GetOrderApps(IEnumerable<TItem> list, bool byStatus);
    string CheckedDownloadFileSize { get; }
    string ToolbarUpdatesText { get; }
    List<TItem> CheckedApps { get; }
    RelayCommand ToggleCheckedCommand { get; }
    RelayCommand ClearCheckedCommand { get; }
    RelayCommand CheckAllAppsCommand { get; }
    RelayCommand InvertCheckedAppsCommand { get; }
    RelayCommand<string> CopySelectedAppValueCommand { get; }
    bool CanShowHeaderContextMenu { get; }
    bool CanShowRowContextMenu { get; }
    bool IsApplyingUpdates { get; set; }
    bool IsFilterEmpty { get; }
    string? SearchText { get; set; }
    int AppsFilteredCount { get; }
    int AppsTotalCount { get; }
    bool IsViewRefreshed { get; }
    RelayCommand RefreshViewCommand { get; }
    /// <summary>
    /// The acknowledgeTerminalOperations flag has no default, so every caller must choose a value.
    /// </summary>
    Task RequestRefreshAsync(bool acknowledgeTerminalOperations);
    /// <summary>
    /// Both events use the plain EventHandler signature, so handlers receive only the sender and
    /// EventArgs.
    /// </summary>
    event System.EventHandler OnRefreshCompleted;
    event System.EventHandler OnAppChanged;
    RelayCommand CancelCommand { get; }
    bool RestartRequired { get; set; }
    RelayCommand<bool> ApplyUpdatesCommand { get; }
    RelayCommand<bool> ApplySingleUpdateCommand { get; }
    RelayCommand DownloadSingleAppCommand { get; }
    RelayCommand<bool> ExportAppsListCommand { get; }    
}
