/*
 * Describes one installable package or update as a positional record, covering identity, names,
 * version, platforms, package and installer details, download size, descriptions, error state and
 * related installed apps. The last four parameters have defaults, so callers may leave them out.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using static FENDANIA.Models.Shared.UpdateKind;

namespace FENDANIA.Models.Shared.V1.Updates;
/// <summary>
/// UpdateKind defaults to Unknown through the static using of UpdateKind, and InstallScope defaults
/// to InstallScopeType.Unknown.
/// </summary>
public record AppUpdateResponse(
    Guid PackageUid, 
    bool IsUpdate, 
    string AppName, 
    string Publisher, 
    string AppDisplayName, 
    string AppVersion, 
    InstallPlatformType Platforms, 
    PackageType PackageType, 
    DisplayPackageType DisplayPackageType, 
    int LCID, 
    bool IsBeta, 
    VersionInfoEnum UseExecutableVersion, 
    string ExecPath, 
    string VersionFilePath, 
    long DownloadSize, 
    string AppLogoUrl, 
    string Description, 
    string ShortDescription, 
    string DescriptionUrl, 
    FENDANIA.Models.Shared.InstallPackageOptions? InstallOptions, 
    int InstallerType, 
    bool IsWebInstaller, 
    bool UseAppIconUrl, 
    bool HasError, 
    string? ErrorMessage, 
    DateTime? PackageLastUpdateCheck, 
    DateTime? PackageLastModified, 
    List<SWRelatedApp>? RelatedInstalledApps,
    string? PackageFamilyName = null,
    UpdateKind UpdateKind = Unknown,
    bool IsSuperseded = false,
    InstallScopeType InstallScope = InstallScopeType.Unknown)
{
    /// <summary>
    /// Left out of JSON output; for example, name "Editor" with version "2.1" gives "Editor 2.1".
    /// </summary>
    [JsonIgnore]
    public string AppDisplayNameAndVersion => AppDisplayName + " " + AppVersion;

    /// <summary>
    /// If InstallOptions is null, the Switch part comes out empty, because the null-conditional
    /// yields null and interpolation writes nothing.
    /// </summary>
    public override string ToString() => $"{PackageUid} {AppName} {AppVersion} {Platforms} {LCID} Beta={IsBeta} Switch={InstallOptions?.SilentSwitch}";
}
