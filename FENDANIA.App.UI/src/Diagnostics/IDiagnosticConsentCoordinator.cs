/*
 * Extends the diagnostic consent source with offer tracking and consent-changing operations.
 */
namespace FENDANIA.App.UI.Diagnostics;

public interface IDiagnosticConsentCoordinator : IDiagnosticConsentSource
{
    bool ShouldOffer { get; }
    void MarkOffered();
    void Grant();
    void Decline();
    void Withdraw();
    void Reset();
}
