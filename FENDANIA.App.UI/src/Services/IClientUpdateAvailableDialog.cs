/*
 * Shows an update-available prompt for an optional version and returns a bool.
 */
namespace FENDANIA.App.UI.Services;

public interface IClientUpdateAvailableDialog
{
    Task<bool> ShowAsync(
        string? version,
        CancellationToken cancellationToken);
}
