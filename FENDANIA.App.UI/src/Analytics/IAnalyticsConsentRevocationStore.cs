/*
 * Exposes a pending-revocation flag with operations to set and clear it.
 */
namespace FENDANIA.App.UI.Analytics;

public interface IAnalyticsConsentRevocationStore
{
    bool IsRevocationPending { get; }
    void MarkRevoked();
    void Clear();
}
