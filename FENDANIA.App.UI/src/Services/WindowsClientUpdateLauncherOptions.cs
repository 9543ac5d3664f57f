/*
 * Immutable record grouping the settings a Windows client update launch needs; DeploymentMode and
 * InstallScope are nullable, the other positional values are not.
 */
using FENDANIA.Models.Shared;

namespace FENDANIA.App.UI.Services;

public sealed record WindowsClientUpdateLauncherOptions(
    Uri ServiceUrl,
    string ClientVersion,
    string ClientExecutablePath,
    string PackageRoot,
    FENDANIA.Models.Shared.V1.ClientUpdates.ClientReleaseChannel Channel,
    FENDANIA.Models.Shared.V1.ClientUpdates.ClientEdition Edition,
    FENDANIA.Models.Shared.V1.ClientUpdates.ClientDeploymentMode? DeploymentMode,
    InstallScopeType? InstallScope,
    string RuntimeIdentifier);
