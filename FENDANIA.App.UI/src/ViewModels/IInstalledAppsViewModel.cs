/*
 * Declares the installed-apps view model, combining the update-list base, row hosting and
 * automatic-update targeting with a repository, background scanning and reconciliation.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZalnoRia.Core.WPF.DataTypes;
using ZalnoRia.InstalledApps.Models;
using ZalnoRia.InstalledApps.Services;
using CommunityToolkit.Mvvm.Input;
using FENDANIA.App.Models;
using FENDANIA.App.UI.Services;

namespace FENDANIA.App.UI.ViewModels;

public interface IInstalledAppsViewModel : IUpdateAppsViewModelBase<InstalledAppViewModel>, ILocalAppRowHost, IAutomaticUpdateRunTarget
{
    void GetDirSizesAsync(IReadOnlyList<InstalledAppViewModel>? appList = null, CancellationToken ct = default);
    IInstalledAppsRepository Repository { get; }
    InstalledAppsViewSettings ViewSettings { get; }
    Task ScanAppsBackgroundAsync(CancellationToken ct);
    Task RequestReconcileAsync();
    /// <summary>
    /// Takes a list of registry key strings and a token, unlike RequestReconcileAsync, which takes
    /// neither.
    /// </summary>
    Task ReconcileChangedRegistryKeysAsync(
        IReadOnlyList<string> keys,
        CancellationToken cancellationToken);
    Task<bool> ReconcileSourceAbsentRowsAsync(CancellationToken cancellationToken);
}
