/*
 * Presents the sharing offer given a window-visibility check and a choices-applying callback, and
 * returns a boolean result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace FENDANIA.App.UI.Diagnostics;

public interface IDiagnosticConsentOfferCoordinator
{
    ValueTask<bool> PresentIfEligibleAsync(
        System.Func<bool> isWindowVisibleAndActive,
        System.Func<SharingConsentChoices, CancellationToken, Task> applySharingChoices,
        CancellationToken cancellationToken = default);
}
