using ZalnoRia.Core.WPF.Helpers;
using ZalnoRia.InstalledApps.Models;
using FENDANIA.App.Models;
using FENDANIA.Models.Shared;

namespace FENDANIA.App.UI.ViewModels;

/// <summary>
/// Catalog rows: their install status, their feedback data, and their matching against local
/// apps (the installed or portable apps of this machine, or the lines of an imported app list).
/// </summary>
public static class SWInstallerViewModelExtensions
{
    /// <summary>
    /// True when one of the local apps is the package the row has selected: same names, platform,
    /// language, portable, per-user and MSI kind; the version is not compared.
    /// </summary>
    public static bool HasLocalAppPackageMatch(IReadOnlyList<IUpdateSWInstallerViewModel> localApps, ISWInstallerViewModel row)
    {
        var installer = row.SoftwareInstaller;
        return installer is not null && localApps.Any(local => new[] { installer }.GetMatches(local).Count != 0);
    }

    /// <summary>
    /// The first row with an installer for the local app, and that installer: the newest matching
    /// one, betas only when they are included. Null when no row has one.
    /// </summary>
    public static T? GetLocalMatch<T>(
        this List<T> rows,
        ILocalApp localApp,
        out SWPackageInstallModel? matchedInstall,
        bool includeBetas) where T : SWPackageModel
    {
        foreach (var row in rows)
        {
            var installs = row.PackageInstalls.Where(install => includeBetas || !install.IsBeta).ToList();
            var match = installs.Select(install => install.SoftwareInstaller).GetMatches(localApp).FirstOrDefault();
            if (match is not null)
            {
                matchedInstall = installs.First(install => ReferenceEquals(install.SoftwareInstaller, match));
                return row;
            }
        }

        matchedInstall = null;
        return null;
    }

    /// <summary>
    /// Shows the status an install ended with on the row, on the UI thread; with refreshValues the
    /// row then re-reads the values shown for its installer.
    /// </summary>
    public static async Task SetInstallStatusAsync(this ISWInstallerViewModel app, SWPackageStatus status, bool refreshValues = false)
    {
        WpfHelper.Invoke(() => app.SWStatus.SetStatus(status));
        if (refreshValues)
        {
            await app.RefreshAppValuesAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// The catalog installer as an app feedback names it: display name and version, package id,
    /// platforms, language and kind.
    /// </summary>
    public static string GetAppFeedbackData(this SWInstaller installer) =>
        $"{installer.AppDisplayNameAndVersion}; PackageUid={installer.PackageUid}; Platforms={installer.Platforms}; LCID={installer.LCID}; Portable={installer.IsPortable}; Beta={installer.IsBeta}";
}
