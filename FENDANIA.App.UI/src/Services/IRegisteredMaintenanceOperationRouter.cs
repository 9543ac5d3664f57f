/*
 * Routes a registered maintenance request with settings, a resolved administrator access and a
 * batch flag, and returns a result. ReleaseAsync is a separate async step that takes no
 * cancellation token.
 */
using FENDANIA.App.Models;

namespace FENDANIA.App.UI.Services;

public interface IRegisteredMaintenanceOperationRouter
{
    Task<RegisteredMaintenanceOperationResult> ExecuteAsync(
        RegisteredMaintenanceOperationRequest request,
        SettingsModel settings,
        AdministratorAccessResolution administratorAccess,
        bool isBatch,
        CancellationToken cancellationToken);

    Task ReleaseAsync();
}
