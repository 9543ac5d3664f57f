/*
 * Extends the app-list base for lists that track updates. It adds a local cache file, monitoring,
 * update counts split into minor and major, WPF Visibility mirrors of some flags, update checking,
 * automatic installs, uninstall and per-item refresh.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using FENDANIA.App.Models;
using FENDANIA.App.UI.Services;

namespace FENDANIA.App.UI.ViewModels;

/// <summary>
/// TItem must also implement IUpdateSWInstallerViewModel, so items from Apps can be passed directly
/// to the ILocalAppRowHost members that take that type.
/// </summary>
public interface IUpdateAppsViewModelBase<TItem> : ISWAppsViewModelBase<TItem>, ILocalAppRowHost, IAutomaticUpdateRunTarget
    where TItem : class, ICheckable, IUpdateSWInstallerViewModel
{
    bool HideRelatedApps { get; }
    bool UseLocalCache { get; }
    string CachedAppsFilePath { get; }
    public Task<bool> GetAppsLocalAsync();
    Task LoadListIfNeededAsync(bool scanWithoutCache);
    Task SaveAppsLocalAsync();
    bool IsMonitoringEnabled { get; set; }
    List<TItem> AppsWithUpdates { get; }
    string BadgeUpdateTooltip { get; }
    /// <summary>
    /// This count is an int?, so it can be null, unlike the other counts here.
    /// </summary>
    int? NullTotalUpdatesCount { get; }
    int TotalUpToDateCount { get; }
    int TotalMatchCount { get; }
    int MinorUpdatesCount { get; }
    bool HasOnlyMinorUpdates { get; }
    bool HasAnyMinorUpdates { get; }
    /// <summary>
    /// Several flags have a Visibility twin, such as HasAnyMinorUpdates with
    /// HasAnyMinorUpdatesVisible and HasUpdatesBeenChecked with HasUpdatesBeenCheckedVisible.
    /// </summary>
    Visibility HasAnyMinorUpdatesVisible { get; }
    bool HasAnyMajorUpdates { get; }
    Visibility HasAnyMajorUpdatesVisible { get; }
    bool IsAllUpToDate { get; }
    Visibility IsAllUpToDateVisible { get; }
    int MajorUpdatesCount { get; }
    List<TItem> CheckedAppsWithUpdates { get; }
    string CheckedProgramsSize { get; }
    Visibility HasUpdatesBeenCheckedVisible { get; }
    bool IsCheckingUpdates { get; }
    bool IsUninstalling { get; set; }

    RelayCommand SetUpdatesCheckedCommand { get; }
    RelayCommand CheckUpdatesCommand { get; }
    /// <summary>
    /// The token comes first and has no default, while disableNotify defaults to false.
    /// </summary>
    Task OnCheckUpdatesAsync(CancellationToken ct, bool disableNotify = false);

    RelayCommand SubmitAppCommand { get; }
    RelayCommand UninstallCommand { get; }

    Task<int> AutoInstallUpdates();

    /// <summary>
    /// Every parameter is optional, so RefreshUpdates() can be called with no arguments.
    /// </summary>
    Task RefreshUpdates(List<TItem>? appList = null, SWUpdateCheckResult? appUpdatesCheck = null, CancellationToken ct = default);
    Task RefreshUpdate(TItem app, UpdateRefreshReason reason = UpdateRefreshReason.ExplicitUserCheck);
    /// <summary>
    /// This overload takes TItem, where the ILocalAppRowHost version takes
    /// IUpdateSWInstallerViewModel, and OpenSubmitAppAsync below follows the same pattern.
    /// </summary>
    Task ApplyIgnoreUpdateAsync(TItem app, IgnoreVersionType ignoreType, Version versionToIgnore);
    AppsFilterType SelectedAppsFilter { get; set; }
    void RefreshAppsList(bool sortList);
    void SetUpdatesChecked();
    Task OpenSubmitAppAsync(TItem appVM);
    RelayCommand SortAppsByStatusCommand { get; }
}
