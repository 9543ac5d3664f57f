/*
 * Reports the recorded keep-access setting only when the evaluated host supports
 * InstallCatalogUpdate; otherwise it returns the host result with the setting ignored.
 */
using FENDANIA.App.Models;
using FENDANIA.PrivilegedOperations;

namespace FENDANIA.App.UI.Services;

/// <summary>
/// Reads the already-recorded setting. This service does not elevate or persist a new settings
/// value.
/// </summary>
public sealed class RecordedAdministratorAccessConsentService : IAdministratorAccessConsentService
{
    private readonly IPrivilegedHostAvailabilityService hostAvailability;

    public RecordedAdministratorAccessConsentService(IPrivilegedHostAvailabilityService hostAvailability)
        => this.hostAvailability = hostAvailability;

    public Task<AdministratorAccessResolution> ResolveAsync(SettingsModel settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        cancellationToken.ThrowIfCancellationRequested();

        var foregroundHost = hostAvailability.Evaluate();
        // An unsupported host yields a resolution whose three boolean values are all false, so the
        // keep-access setting is not reported even when it is enabled.
        if (!foregroundHost.SupportsOperation(PrivilegedOperationKind.InstallCatalogUpdate))
        {
            return Task.FromResult(new AdministratorAccessResolution(false, false, foregroundHost, false));
        }

        var witnessRequested = settings.KeepAdministratorAccessUntilQuickInstallerCloses;
        // Both returned Tasks are already completed; the cancellation token is checked only once,
        // before evaluation.
        return Task.FromResult(new AdministratorAccessResolution(
            false,
            witnessRequested,
            foregroundHost,
            false));
    }
}
