/*
 * Runs the client update coordinator for a request and returns the launch result.
 */
namespace FENDANIA.App.UI.Services;

public interface IClientUpdateCoordinatorLauncher
{
    Task<ClientUpdateLaunchResult> RunAsync(
        ClientUpdateLaunchRequest request,
        CancellationToken ct);
}
