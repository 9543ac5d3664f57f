using System.Runtime.InteropServices;

using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1.ClientUpdates;

namespace FENDANIA.App.Models;

/// <summary>
/// Provides the reviewed client release channel and edition-specific defaults.
/// </summary>
public static class ClientBuildIdentity
{
    /// <summary>
    /// Gets the build-time release channel compiled into this client binary.
    /// </summary>
    public const ClientReleaseChannel Channel = ClientReleaseChannel.Test;

    /// <summary>
    /// Gets the build-time service endpoints. Production uses a semicolon-separated failover list.
    /// </summary>
    public const string DefaultServiceUrls = "https://app-test.service.example";

    /// <summary>
    /// Gets the build-time client edition compiled into this client binary.
    /// </summary>
    public const ClientEdition Edition = ClientEdition.Installed;

    /// <summary>
    /// Gets the neutral update coordinator contract compiled into this client.
    /// </summary>
    public const int CoordinatorContractVersion = 1;

    /// <summary>
    /// Gets the configured service endpoint used when user storage does not contain an explicit override.
    /// </summary>
    public static Uri DefaultServiceUrl => new(DefaultServiceUrls.Split(';')[0], UriKind.Absolute);

    /// <summary>
    /// Gets the strong release location authorized by the build.
    /// </summary>
    public static ClientDeploymentMode? DeploymentMode =>
        ClientDeploymentMode.Portable;

    /// <summary>
    /// Gets the structured runtime identifier checked by the Process Host.
    /// </summary>
    public static string RuntimeIdentifier =>
        DeploymentMode == ClientDeploymentMode.Portable ? "win-any" : RuntimeInformation.RuntimeIdentifier;

    /// <summary>
    /// Gets whether this true portable artifact uses the portable storage default.
    /// </summary>
    public static bool IsPortable => Edition == ClientEdition.Portable;

    /// <summary>
    /// Returns a main window title combining a normalized caption and resolved display version.
    /// </summary>
    public static string FormatMainWindowTitle(string applicationName, string displayVersion)
        => $"{applicationName} {displayVersion}";

    /// <summary>
    /// Gets the default user settings location for the configured edition.
    /// </summary>
    public static UserSettingsStorageLocation DefaultUserSettingsLocation
        => GetDefaultUserSettingsLocation(Edition);

    /// <summary>
    /// Returns the default user settings storage for an edition.
    /// </summary>
    public static UserSettingsStorageLocation GetDefaultUserSettingsLocation(ClientEdition edition)
        => edition == ClientEdition.Portable
            ? UserSettingsStorageLocation.LocalAppData
            : UserSettingsStorageLocation.Roaming;
}
