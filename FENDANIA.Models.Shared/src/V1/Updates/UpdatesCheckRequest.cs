/*
 * Carries a client's update-check query: OS version, beta and portable choices, the last
 * definition time it knows, and its installed apps, plus optional details about the client build.
 */
using System.ComponentModel.DataAnnotations;
using FENDANIA.Models.Shared.V1.ClientUpdates;

namespace FENDANIA.Models.Shared.V1.Updates;

/// <summary>
/// Parameters after Apps default to null and may be omitted; LastUpdateDefinitionTime has no
/// default, so callers must pass it, even as null.
/// </summary>
public sealed record UpdatesCheckRequest(
    [Required] string OsVersion,
    [Required] bool IncludeBetas,
    [Required] bool IsPortableApps,
    DateTimeOffset? LastUpdateDefinitionTime,
    [Required] List<AppSoftwareRequest> Apps,
    string? ClientVersion = null,
    ClientReleaseChannel? ClientReleaseChannel = null,
    ClientEdition? QuickInstallerEdition = null,
    string? ClientRuntimeIdentifier = null,
    int? ClientCoordinatorContractVersion = null,
    ClientDeploymentMode? QuickInstallerDeploymentMode = null,
    InstallPlatformType? RunnablePlatforms = null);
