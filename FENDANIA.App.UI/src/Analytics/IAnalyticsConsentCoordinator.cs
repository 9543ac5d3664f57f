namespace FENDANIA.App.UI.Analytics;

/// <summary>
/// Owns the explicit shared decision and the separately enforced deletion request.
/// </summary>
public interface IAnalyticsConsentCoordinator : IAnalyticsConsentSource
{
    void Grant();
    void Decline();
    void Withdraw();
    void Reset();
}
