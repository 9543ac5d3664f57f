/*
 * Builds an administrator access resolution from the recorded settings and the host availability
 * evaluation, without awaiting anything, so the returned Task is already complete.
 */
using FENDANIA.App.Models;
using FENDANIA.PrivilegedOperations;

namespace FENDANIA.App.UI.Services;

/// <summary>
/// Reports the recorded administrator access choice together with the foreground host availability.
/// </summary>
public sealed class AdministratorAccessConsentService : IAdministratorAccessConsentService
{
    private readonly IPrivilegedHostAvailabilityService _hostAvailability;

    public AdministratorAccessConsentService(IPrivilegedHostAvailabilityService hostAvailability)
    {
        _hostAvailability = hostAvailability;
    }

    public Task<AdministratorAccessResolution> ResolveAsync(SettingsModel settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        cancellationToken.ThrowIfCancellationRequested();

        // Host availability is evaluated on each call and passed through unchanged. The setting is
        // reported even when the host does not support the operation.
        var foregroundHost = _hostAvailability.Evaluate();
        var witnessRequested = settings.KeepAdministratorAccessUntilQuickInstallerCloses;

        return Task.FromResult(new AdministratorAccessResolution(
            false,
            witnessRequested,
            foregroundHost,
            false));
    }
}
