using FENDANIA.Models.Shared;
using ZalnoRia.InstalledApps.Models;

namespace FENDANIA.App.Models;

/// <summary>
/// A local app (installed or portable) that the catalog can match, check for updates and update.
/// </summary>
public interface IUpdateSWInstaller : ILocalApp, ICheckable, ISWInstallerItem
{
    /// <summary>Identifies the row for its lifetime; a detached staging copy keeps its source's key.</summary>
    Guid AppKey { get; }
    string? AppDisplayName { get; }
    string? AppPublisher { get; }
    string? InstallExecutableName { get; }
    Version? MatchVersion { get; }
    bool HasSoftwareInstallerError { get; }
    bool? UpdateVerdict { get; set; }
    UpdateKind UpdateKind { get; set; }
    bool UpdateSuperseded { get; set; }
    bool IsMinorUpdate { get; set; }
    bool IsMajorUpdate { get; set; }
    bool IsUpdateAvailable { get; }
    bool IsUpToDate { get; }
    bool CanUpdate { get; }
    bool CanUpdateSilent { get; }
    bool RestartRequired { get; set; }
    bool IsSubmitted { get; }
    bool IsSubmittedByMe { get; }
    LocalAppSettings? AppSettings { get; set; }
    IgnoreUpdate IgnoreUpdate { get; }
    void RaiseAppSettingsChanged();
    void SetAppIcon(bool force = false);
}

/// <summary>A row that shows a catalog installer.</summary>
public interface ISWInstallerItem
{
    SWStatusModel SWStatus { get; }
    bool HasDescription { get; }
    bool HasSoftwareInstaller { get; }
    SWInstaller? SoftwareInstaller { get; set; }
}

/// <summary>An installed app from the registry's uninstall keys, with its catalog match.</summary>
public interface IInstalledAppModel : IUpdateSWInstaller, IInstalledApp
{
}

/// <summary>A row that runs a catalog package: the chosen installer and its execution context.</summary>
public interface ISWInstallerViewModel : ISWInstallerItem
{
    PackageExecutionContext? ExecutionContext { get; }
    bool IsBusy { get; set; }

    /// <summary>Re-reads the values shown for the installer after its metadata changed.</summary>
    Task RefreshAppValuesAsync(CancellationToken cancellationToken);
}
