/*
 * Exposes one catalog installer as read-only properties. Each read goes through to the wrapped
 * installer, so values follow that object rather than being captured at construction. The only
 * computed value is LanguageName, which turns DisplayLCID into the culture's English name and
 * gives empty text when no culture is found.
 */
using FENDANIA.Models.Shared;
using ZalnoRia.Core.Common;

namespace FENDANIA.App.Models;

/// <summary>One catalog installer of a package: its platform, language and options.</summary>
public class SWPackageInstallModel
{
    public SWPackageInstallModel(SWInstaller softwareInstaller)
    {
        SoftwareInstaller = softwareInstaller;
    }

    public SWInstaller SoftwareInstaller { get; }
    public Guid PackageUid => SoftwareInstaller.PackageUid;
    public SWInstallerStatusEnum Status => SoftwareInstaller.Status;
    public InstallPlatformType Platforms => SoftwareInstaller.Platforms;
    public short LCID => SoftwareInstaller.LCID;
    public int DisplayLCID => SoftwareInstaller.DisplayLCID;

    /// <summary>Empty for a language-neutral installer (LCID 0).</summary>
    public string LanguageName => DisplayLCID != 0 ? CultureHelper.GetCultureInfo(DisplayLCID)?.EnglishName ?? string.Empty : string.Empty;
    public string AppDisplayVersion => SoftwareInstaller.AppDisplayVersion;
    public bool IsBeta => SoftwareInstaller.IsBeta;
    public bool IsPortable => SoftwareInstaller.IsPortable;
    public string? ExecPath => SoftwareInstaller.ExecPath;
    public InstallPackageOptions InstallOptions => SoftwareInstaller.InstallOptions;
    public InstallScopeType InstallScope => SoftwareInstaller.InstallScope;
}
