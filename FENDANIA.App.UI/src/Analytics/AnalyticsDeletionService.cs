using System;
using System.Threading;
using System.Threading.Tasks;
using FENDANIA.App.Web;
using FENDANIA.Models.Shared.V1.Analytics;

namespace FENDANIA.App.UI.Analytics;

/// <summary>
/// Asks the service to delete each pending identifier and acknowledges it once answered. A failure
/// reaches the caller and leaves that identifier and the ones after it pending for a later attempt.
/// </summary>
public sealed class AnalyticsDeletionService : IAnalyticsDeletionService
{
    private readonly AnalyticsIdentifierManager _identifiers;
    private readonly IQuickInstallerClient _client;

    public AnalyticsDeletionService(AnalyticsIdentifierManager identifiers, IQuickInstallerClient client)
    {
        _identifiers = identifiers ?? throw new ArgumentNullException(nameof(identifiers));
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    public async Task ProcessPendingAsync(CancellationToken cancellationToken)
    {
        foreach (var identifier in await _identifiers.GetPendingDeletionIdentifiersAsync(cancellationToken)
            .ConfigureAwait(false))
        {
            // Any answer acknowledges the request: Deleted is false only when the service held
            // nothing under the identifier, e.g. one that never reported.
            await _client.DeleteActiveInstallationAnalyticsAsync(
                new ActiveInstallationDeleteRequest(identifier), cancellationToken).ConfigureAwait(false);
            await _identifiers.MarkDeletionAcknowledgedAsync(identifier, cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
