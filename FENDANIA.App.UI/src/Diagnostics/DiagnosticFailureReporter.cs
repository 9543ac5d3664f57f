using Microsoft.Extensions.Logging;

namespace FENDANIA.App.UI.Diagnostics;

/// <summary>
/// Queues an eligible sanitized report if fresh affirmative consent is currently present.
/// Queueing never uploads and never propagates diagnostic-side failure to user workflows.
/// </summary>
public sealed class DiagnosticFailureReporter : IFailureReporter
{
    private readonly IDiagnosticEnvelopeBuilder _builder;
    private readonly IDiagnosticEnvelopeMetadataProvider _metadata;
    private readonly IDiagnosticDeliveryQueue _queue;
    private readonly IDiagnosticConsentSource _consent;
    private readonly ILogger<DiagnosticFailureReporter> _logger;
    private readonly TimeProvider _timeProvider;

    public DiagnosticFailureReporter(IDiagnosticEnvelopeBuilder builder,
        IDiagnosticEnvelopeMetadataProvider metadata, IDiagnosticDeliveryQueue queue,
        IDiagnosticConsentSource consent, ILogger<DiagnosticFailureReporter> logger,
        TimeProvider? timeProvider = null)
    {
        _builder = builder ?? throw new ArgumentNullException(nameof(builder));
        _metadata = metadata ?? throw new ArgumentNullException(nameof(metadata));
        _queue = queue ?? throw new ArgumentNullException(nameof(queue));
        _consent = consent ?? throw new ArgumentNullException(nameof(consent));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public bool TryQueue(FailureContext failure)
    {
        ArgumentNullException.ThrowIfNull(failure);

        // Failures logged while building or queueing a report must not be observed and
        // re-reported recursively.
        using IDisposable? workScope = DiagnosticWorkScope.Enter();

        // Claim before policy/spool checks so one occurrence has one outcome even
        // when both a local typed path and a framework observer converge on it.
        if (!failure.Occurrence.TryClaimReportDecision())
        {
            return false;
        }

        // Checked after the claim: an occurrence seen without consent is spent and not queued
        // later.
        if (!_consent.HasFreshAffirmativeConsent)
        {
            return false;
        }

        try
        {
            // The consent policy version is captured here; the metadata provider rejects versions
            // below 1, which the catch below absorbs.
            DiagnosticEnvelopeMetadata metadata = _metadata.Capture(
                _consent.Current.PolicyVersion,
                _timeProvider.GetUtcNow());
            var request = _builder.TryBuild(failure, metadata);
            if (request is null)
            {
                // A null build result means the builder declined the report; it is not logged.
                return false;
            }

            bool queued = _queue.TryEnqueue(request);
            if (!queued)
            {
                _logger.LogDebug("The bounded diagnostic queue declined a sanitized report.");
            }
            return queued;
        }
        catch (Exception diagnosticException)
        {
            // This log runs inside the work scope, so the observer provider ignores it and cannot
            // re-enter reporting.
            _logger.LogWarning(diagnosticException, "Creating or queueing a sanitized diagnostic report failed.");
            // The original failure remains owned by the host. No catch here changes control flow.
            return false;
        }
    }
}
