using ZalnoRia.Core.Common.InstallPackage;

namespace FENDANIA.Models.Shared.V1;

/// <summary>
/// A specific installer package for a catalog application row.
/// </summary>
public sealed record BrowseInstallerDto(
    Guid PackageUid,
    string AppName,
    string Publisher,
    InstallPlatformType Platforms,
    int LCID,
    int DisplayLCID,
    PackageType PackageType,
    string PackageFamilyName,
    VersionSeparationType VersionSeparation,
    LicenseTypeEnum LicenseTypeId,
    long DownloadSize,
    string InstallerFile,
    string ExecPath,
    DateTime? PackageLastModified,
    string AppLogoUrl,
    ZalnoRia.Core.Common.InstallPackage.InstallPackageType InstallerType,
    FENDANIA.Models.Shared.InstallPackageOptions InstallOptions,
    [property: Obsolete("MD5 package hashing was retired; use ContentHash. Always null.")]
    string HashValue,
    ContentHash ContentHash,
    ArtifactHash ArtifactHash,
    PrivilegeRequirement PrivilegeRequirement,
    InstallScopeType InspectedPackageScope,
    RequestedExecutionLevel RequestedExecutionLevel,
    int InspectionSchemaVersion,
    IReadOnlyList<ArtifactDetectionEvidence> InspectionEvidence,
    bool IsWebInstaller,
    bool HasError,
    string ErrorMessage,
    byte[] DisplayVersionWeight);
