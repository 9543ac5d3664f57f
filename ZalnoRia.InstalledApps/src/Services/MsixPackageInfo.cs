using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using ZalnoRia.Core.Common.InstallPackage;

namespace ZalnoRia.InstalledApps.Services;

/// <summary>
/// Snapshot of one installed MSIX / AppX package as reported by WinRT
/// Windows.Management.Deployment.PackageManager, normalised into a UI/model-agnostic record.
/// </summary>
/// <param name="FullName">Unique WinRT package identity ("Name_Version_Arch_ResourceId_PublisherId").</param>
/// <param name="FamilyName">Logical app identity shared across architecture / resource variants.</param>
/// <param name="Name">Base package name without version or publisher metadata.</param>
/// <param name="Version">Dotted package version (Major.Minor.Build.Revision).</param>
/// <param name="Architecture">Target architecture (X86 / X64 / Arm / Arm64 / Neutral / Unknown).</param>
/// <param name="IsFramework">True for framework runtimes; callers should filter these out of lists.</param>
/// <param name="IsResourcePackage">True for resource-only (localisation / scale) packages; filter out.</param>
/// <param name="HasVisibleApp">True if at least one AppListEntry is declared; primary list filter.</param>
/// <param name="DisplayName">Friendly name from the primary AppListEntry, falling back to package DisplayName.</param>
/// <param name="Publisher">Publisher display name from the package signature.</param>
/// <param name="Description">Package description metadata (may be empty for most Store apps).</param>
/// <param name="Origin">Coarse signature bucket derived from PackageId.SignatureKind.</param>
/// <param name="InstallLocation">Absolute on-disk install path under %ProgramFiles%\WindowsApps.</param>
public sealed record MsixPackageInfo(
    string FullName,
    string FamilyName,
    string Name,
    string Version,
    string Architecture,
    bool IsFramework,
    bool IsResourcePackage,
    bool HasVisibleApp,
    string? DisplayName,
    string? Publisher,
    string? Description,
    MsixOrigin Origin,
    string? InstallLocation,
    MsixRegistrationScope RegistrationScope = MsixRegistrationScope.Unknown);
