/*
 * EULA gate with a synchronous acceptance check, an async confirmation that returns a bool, and an
 * async startup admission. The startup admission takes an interactive flag and returns Continue,
 * Deferred or Declined.
 */
using FENDANIA.Models.Shared.V1.ClientUpdates;

namespace FENDANIA.App.UI.Services;

public interface IEulaAcceptanceService
{
    bool IsAccepted(ClientEulaDisclosure terms);

    Task<bool> ConfirmAsync(ClientEulaDisclosure terms, bool forUpdate, CancellationToken ct);

    Task<StartupEulaOutcome> AdmitStartupAsync(ClientEulaDisclosure terms, bool interactive, CancellationToken ct);
}
