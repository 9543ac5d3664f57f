/*
 * Defines three contracts. The first is the host side for local app rows, covering update counts,
 * ignoring versions, removing rows and deferring changes. The second is the row type that joins
 * the row, installer and update-installer contracts. The third is a portable-apps view model that
 * shares its base interfaces with the installed-apps one.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZalnoRia.Core.WPF.DataTypes;
using ZalnoRia.InstalledApps.Models;
using CommunityToolkit.Mvvm.Input;
using FENDANIA.App.Models;
using FENDANIA.App.UI.Services;

namespace FENDANIA.App.UI.ViewModels;

public interface ILocalAppRowHost : IAppRowHost
{
    bool HasUpdatesBeenChecked { get; }
    void RefreshUpdatesCount();
    void OnAppBecameIdle(IUpdateSWInstallerViewModel app);
    Task ApplyIgnoreUpdateAsync(IUpdateSWInstallerViewModel app, IgnoreVersionType ignoreType, Version versionToIgnore);
    void RemoveApp(IUpdateSWInstallerViewModel app, bool setStatus);
    /// <summary>
    /// excludedApp defaults to null, so a caller can omit it.
    /// </summary>
    bool IsAutomaticSelectionUntouched(IUpdateSWInstallerViewModel? excludedApp = null);
    Task OpenSubmitAppAsync(IUpdateSWInstallerViewModel app);
    /// <summary>
    /// The caller gets back an IAsyncDisposable and owns it, so it should dispose it, for example
    /// with await using, after making its changes.
    /// </summary>
    ValueTask<IAsyncDisposable> DeferChangesAsync(AppMutationReason reason, CancellationToken cancellationToken);
}

public interface ILocalAppRowViewModel : IAppRowViewModel, ISWInstallerViewModel, IUpdateSWInstallerViewModel
{
    ZalnoRia.Core.Windows.Processes.IProcessService ProcessService { get; }
    string? StopExecutable { get; }    
}

/// <summary>
/// Uses the same base, host and automatic-update interfaces as IInstalledAppsViewModel, and adds
/// double-click and shortcut members.
/// </summary>
public interface IPortableAppsViewModel : IUpdateAppsViewModelBase<PortableAppViewModel>, ILocalAppRowHost, IAutomaticUpdateRunTarget
{
    RelayCommand<PortableAppViewModel> DoubleClickCommand { get; }
    InstalledAppsViewSettings ViewSettings { get; }
    RelayCommand<string> CreateCheckedAppsShortcutCommand { get; }

    string GetShortcutDestinationFolder(string destShortcutFolder);
}
