using System;
using System.Threading;

namespace FENDANIA.App.UI.Analytics;

/// <summary>
/// Invalidates a held activity request if consent changes between the final consent
/// check and the outbound analytics boundary.
/// </summary>
public interface IAnalyticsConsentSource
{
    /// <summary>
    /// Changed fires on transitions; Current is the snapshot to check before each request.
    /// </summary>
    AnalyticsConsentState Current { get; }
    bool HasFreshAffirmativeConsent { get; }
    /// <summary>
    /// Admission token for held activity requests; it is cancelled when consent changes.
    /// </summary>
    CancellationToken ActivityAdmissionToken { get; }
    event EventHandler<AnalyticsConsentChangedEventArgs> Changed;
}
