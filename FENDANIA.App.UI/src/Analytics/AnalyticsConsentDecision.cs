using System.Threading;
using System.Threading.Tasks;

namespace FENDANIA.App.UI.Analytics;

/// <summary>
/// The visible first question determines whether any active-installation request class is
/// permitted. A revoked grant is never silently restored when sharing is enabled again.
/// </summary>
public enum AnalyticsConsentDecision
{
    Unanswered = 0,
    Declined = 1,
    Granted = 2,
}

/// <summary>Final-handler boundary used by all active-installation request producers.</summary>
public interface IActiveInstallationAnalytics
{
    Task<bool> RecordActivityAsync(CancellationToken cancellationToken);
}
