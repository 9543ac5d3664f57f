/*
 * Asks the user for a recovery choice: cancel, retry or repair.
 */
namespace FENDANIA.App.UI.Services;

public interface IClientUpdateRecoveryDialog
{
    Task<ClientUpdateRecoveryChoice> ShowAsync(
        CancellationToken cancellationToken);
}
