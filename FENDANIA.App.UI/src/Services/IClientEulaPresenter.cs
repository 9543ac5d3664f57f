/*
 * Shows EULA terms and returns a bool; forUpdate marks an update context.
 */
using FENDANIA.Models.Shared.V1.ClientUpdates;

namespace FENDANIA.App.UI.Services;

public interface IClientEulaPresenter
{
    Task<bool> PresentAsync(ClientEulaDisclosure terms, bool forUpdate, CancellationToken ct);
}
