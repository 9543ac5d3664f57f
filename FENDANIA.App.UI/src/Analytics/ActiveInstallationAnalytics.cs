using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using FENDANIA.App.Web;

namespace FENDANIA.App.UI.Analytics;

/// <summary>
/// Sends the daily active-installation report: only with fresh consent, at most once per UTC day,
/// under the current yearly identifier.
/// </summary>
public sealed class ActiveInstallationAnalytics : IActiveInstallationAnalytics
{
    /// <summary>
    /// A failed attempt is tried again the same day once this has passed.
    /// </summary>
    private static readonly TimeSpan RetryBackoff = TimeSpan.FromMinutes(15);

    private readonly IAnalyticsConsentSource _consent;
    private readonly AnalyticsIdentifierManager _identifiers;
    private readonly IActiveInstallationAnalyticsMetadataProvider _metadata;
    private readonly IQuickInstallerClient _client;
    private readonly ILogger<ActiveInstallationAnalytics> _logger;
    private readonly TimeProvider _timeProvider;

    public ActiveInstallationAnalytics(
        IAnalyticsConsentSource consent,
        AnalyticsIdentifierManager identifiers,
        IActiveInstallationAnalyticsMetadataProvider metadata,
        IQuickInstallerClient client,
        ILogger<ActiveInstallationAnalytics> logger,
        TimeProvider? timeProvider = null)
    {
        _consent = consent ?? throw new ArgumentNullException(nameof(consent));
        _identifiers = identifiers ?? throw new ArgumentNullException(nameof(identifiers));
        _metadata = metadata ?? throw new ArgumentNullException(nameof(metadata));
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// True only when the service accepted today's report; false when there is no consent, today is
    /// already done or backing off, or the attempt failed.
    /// </summary>
    public async Task<bool> RecordActivityAsync(CancellationToken cancellationToken)
    {
        // Taken before the consent check: a consent change after it cancels the held request.
        var admission = _consent.ActivityAdmissionToken;
        if (!_consent.HasFreshAffirmativeConsent || admission.IsCancellationRequested)
        {
            return false;
        }

        using var held = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, admission);
        try
        {
            var identifier = await _identifiers.TryBeginActivityAsync(
                _timeProvider.GetUtcNow(), RetryBackoff, held.Token).ConfigureAwait(false);
            if (identifier is null)
            {
                return false;
            }

            var response = await _client.SubmitActiveInstallationActivityAsync(
                _metadata.Create(identifier), held.Token).ConfigureAwait(false);
            if (!response.Accepted)
            {
                _logger.LogDebug("The service did not accept the active-installation activity.");
                return false;
            }

            // The caller's token only: an accepted delivery is recorded even if consent changed meanwhile.
            await _identifiers.MarkActivityAcceptedAsync(response.ActivityDateUtc, cancellationToken)
                .ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Consent changed while the request was held, or the request timed out.
            return false;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Only the kind is logged, so no request or storage content reaches logs or diagnostics.
            _logger.LogDebug("Recording active-installation activity failed: {ExceptionType}.", exception.GetType().Name);
            return false;
        }
    }
}
