using System.Threading;
using System.Threading.Tasks;

namespace FENDANIA.App.UI.Diagnostics;

/// <summary>
/// Discrete outcome of the once-only sharing offer. The canonical consent state is updated
/// independently and must never be inferred from how the dialog was closed.
/// </summary>
public enum DiagnosticConsentOfferDecision
{
    /// <summary>
    /// A Dismissed result carries no consent meaning; the consent state is read separately.
    /// </summary>
    Dismissed = 0,
    ContinueWithoutSharing = 1,
    ApplyChoices = 2,
}

public interface IDiagnosticConsentOfferPresenter
{
    ValueTask<DiagnosticConsentOfferResult> PresentAsync(CancellationToken cancellationToken);
}
