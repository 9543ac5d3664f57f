/*
 * Resolves administrator access from the settings model, asynchronously and cancellably; the
 * result type is the one that IRegisteredMaintenanceOperationRouter.ExecuteAsync takes.
 */
using FENDANIA.App.Models;

namespace FENDANIA.App.UI.Services;

public interface IAdministratorAccessConsentService
{
    Task<AdministratorAccessResolution> ResolveAsync(
        SettingsModel settings,
        CancellationToken cancellationToken);
}
