/*
 * Exposes a pending-revocation flag with operations to set and clear it.
 */
namespace FENDANIA.App.UI.Diagnostics;

public interface IDiagnosticConsentRevocationStore
{
    bool IsRevocationPending { get; }
    void MarkRevoked();
    void Clear();
}
