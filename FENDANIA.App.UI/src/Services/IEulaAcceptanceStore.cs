/*
 * Records and checks acceptance of a given set of EULA terms.
 */
using FENDANIA.Models.Shared.V1.ClientUpdates;

namespace FENDANIA.App.UI.Services;

public interface IEulaAcceptanceStore
{
    bool HasAccepted(ClientEulaDisclosure terms);

    void RecordAcceptance(ClientEulaDisclosure terms);
}
