using System.Buffers.Text;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using FENDANIA.App.Web;
using FENDANIA.Models.Shared.V1.Diagnostics;

namespace FENDANIA.App.UI.Diagnostics;

/// <summary>
/// Bounded hand-off from failure reporting to upload. A background worker admits each report to
/// the protected spool under a new deletion token, then uploads the spool oldest first while
/// Windows reports Internet connectivity, recording each token before and after its POST.
/// Reports are dropped, and the spool cleared, as soon as fresh consent is gone.
/// </summary>
public sealed class DiagnosticDeliveryQueue : IDiagnosticDeliveryQueue
{
    private readonly Channel<DiagnosticReportRequest> _pending;
    private readonly IDiagnosticReportSpool _spool;
    private readonly IDiagnosticDeletionTokenStore _tokens;
    private readonly IQuickInstallerClient _client;
    private readonly IWindowsConnectivitySource _connectivity;
    private readonly IDiagnosticConsentSource _consent;
    private readonly ILogger<DiagnosticDeliveryQueue> _logger;
    private readonly TimeSpan _retryDelay;
    private readonly IDiagnosticOperationalHealth _operationalHealth;
    private readonly SemaphoreSlim _deliveryGate = new(1, 1);
    private readonly CancellationTokenSource _lifetime = new();
    private readonly Task _worker;
    private int _disposed;

    public DiagnosticDeliveryQueue(
        IDiagnosticReportSpool spool,
        IDiagnosticDeletionTokenStore tokens,
        IQuickInstallerClient client,
        IWindowsConnectivitySource connectivity,
        IDiagnosticConsentSource consent,
        ILogger<DiagnosticDeliveryQueue> logger)
        : this(spool, tokens, client, connectivity, consent, logger, 32, TimeSpan.FromMinutes(5))
    {
    }

    /// <summary>
    /// Capacity bounds the reports waiting for spool admission; the retry delay spaces upload
    /// attempts while spooled reports remain.
    /// </summary>
    internal DiagnosticDeliveryQueue(
        IDiagnosticReportSpool spool,
        IDiagnosticDeletionTokenStore tokens,
        IQuickInstallerClient client,
        IWindowsConnectivitySource connectivity,
        IDiagnosticConsentSource consent,
        ILogger<DiagnosticDeliveryQueue> logger,
        int capacity,
        TimeSpan retryDelay,
        IDiagnosticOperationalHealth? operationalHealth = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(retryDelay, TimeSpan.Zero);
        _spool = spool ?? throw new ArgumentNullException(nameof(spool));
        _tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _connectivity = connectivity ?? throw new ArgumentNullException(nameof(connectivity));
        _consent = consent ?? throw new ArgumentNullException(nameof(consent));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _retryDelay = retryDelay;
        _operationalHealth = operationalHealth ?? DiagnosticOperationalHealthMeter.Shared;
        // Wait mode makes TryWrite return false when full, so a full queue declines the report.
        _pending = Channel.CreateBounded<DiagnosticReportRequest>(new BoundedChannelOptions(capacity)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
        });
        _consent.Changed += ConsentOnChanged;
        // The first pass also sends what an earlier run left in the spool.
        _worker = Task.Run(() => RunAsync(_lifetime.Token));
    }

    public bool TryEnqueue(DiagnosticReportRequest report)
    {
        ArgumentNullException.ThrowIfNull(report);
        return Volatile.Read(ref _disposed) == 0 && _pending.Writer.TryWrite(report);
    }

    /// <summary>Admits every waiting report and makes one upload pass now.</summary>
    public async Task DrainAsync(CancellationToken ct)
    {
        using IDisposable? workScope = DiagnosticWorkScope.Enter();
        await DeliverAsync(ct);
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _consent.Changed -= ConsentOnChanged;
        _pending.Writer.TryComplete();
        _lifetime.Cancel();
        try
        {
            await _worker;
        }
        catch (OperationCanceledException)
        {
        }

        _lifetime.Dispose();
    }

    private void ConsentOnChanged(object? sender, DiagnosticConsentChangedEventArgs args)
    {
        if (!args.Current.IsFreshAffirmative)
        {
            _spool.Clear();
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // Everything the worker logs belongs to delivery and must never be reported again.
        using IDisposable? workScope = DiagnosticWorkScope.Enter();
        while (true)
        {
            try
            {
                await DeliverAsync(ct);
            }
            catch (Exception exception) when (!ct.IsCancellationRequested)
            {
                _logger.LogWarning(exception, "A diagnostic delivery pass failed.");
            }

            // While spooled reports remain the wait ends after the retry delay, otherwise only a
            // new report (or disposal) wakes the worker.
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
            if (_spool.Snapshot().Count > 0)
            {
                wait.CancelAfter(_retryDelay);
            }

            try
            {
                if (!await _pending.Reader.WaitToReadAsync(wait.Token))
                {
                    return;
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
            }
        }
    }

    private async Task DeliverAsync(CancellationToken ct)
    {
        await _deliveryGate.WaitAsync(ct);
        try
        {
            while (_pending.Reader.TryRead(out var report))
            {
                Admit(report);
            }

            if (!_consent.HasFreshAffirmativeConsent)
            {
                _spool.Clear();
                return;
            }

            if (_connectivity.GetState() != NetworkConnectivityState.Internet)
            {
                return;
            }

            foreach (var item in _spool.Snapshot())
            {
                // A failed upload ends the pass; the rest wait for the next one.
                if (!await TryDeliverAsync(item, ct))
                {
                    return;
                }
            }
        }
        finally
        {
            _deliveryGate.Release();
        }
    }

    private void Admit(DiagnosticReportRequest report)
    {
        // A report prepared under another consent version, or after consent went away, is
        // invalid and never reaches the spool.
        if (!_consent.HasFreshAffirmativeConsent || report.ConsentVersion != _consent.Current.PolicyVersion)
        {
            return;
        }

        if (!_spool.TryAdmit(report, CreateDeletionToken(), out _, out _))
        {
            _logger.LogDebug("The protected diagnostic spool declined a sanitized report.");
        }
    }

    /// <summary>Returns false when the upload should be retried later.</summary>
    private async Task<bool> TryDeliverAsync(DiagnosticSpoolItem item, CancellationToken ct)
    {
        if (!_consent.HasFreshAffirmativeConsent || item.Report.ConsentVersion != _consent.Current.PolicyVersion)
        {
            _spool.Remove(item.Key);
            return true;
        }

        try
        {
            // Recorded before the POST, so a report that arrives although the answer is lost can
            // still be deleted.
            await _tokens.RecordPreparedAsync(item.DeletionToken, pendingDeletion: false, ct);
        }
        catch (Exception exception) when (!CancellationClassifier.RepresentsCancellation(exception, ct))
        {
            _operationalHealth.RecordDeliveryFailure(DiagnosticDeliveryFailureReason.DurableState);
            _logger.LogWarning(exception, "The deletion token of a diagnostic report could not be recorded; the upload waits.");
            return false;
        }

        DiagnosticReportResponse? response;
        try
        {
            response = await _client.SubmitDiagnosticReportAsync(
                new DiagnosticReportSubmissionRequest(item.Report, item.DeletionToken), ct);
        }
        catch (HttpRequestException exception) when (exception.StatusCode is { } status && IsRefusal(status))
        {
            // The service answered and refused this report; sending it again cannot succeed.
            _operationalHealth.RecordDeliveryFailure(DiagnosticDeliveryFailureReason.RejectedResponse);
            _logger.LogWarning("The diagnostic service refused a report with status {StatusCode}; it was discarded.", (int)status);
            _spool.Remove(item.Key);
            return true;
        }
        catch (Exception exception) when (!CancellationClassifier.RepresentsCancellation(exception, ct))
        {
            _operationalHealth.RecordDeliveryFailure(FailureClassifier.IsTransportFailureWithoutHttpResponse(exception)
                ? DiagnosticDeliveryFailureReason.Transport
                : DiagnosticDeliveryFailureReason.RejectedResponse);
            _logger.LogInformation(exception, "A diagnostic report could not be uploaded; it stays spooled for a later attempt.");
            return false;
        }

        _spool.Remove(item.Key);
        if (response is not { Accepted: true })
        {
            _operationalHealth.RecordDeliveryFailure(DiagnosticDeliveryFailureReason.RejectedResponse);
            _logger.LogWarning("The diagnostic service did not accept a report; it was discarded.");
            return true;
        }

        try
        {
            // A withdrawal that raced the upload still gets the new report deleted.
            await _tokens.RecordAcceptedAsync(
                item.DeletionToken,
                response.RawExpiresUtc.ToUniversalTime(),
                pendingDeletion: !_consent.HasFreshAffirmativeConsent,
                ct);
        }
        catch (Exception exception) when (!CancellationClassifier.RepresentsCancellation(exception, ct))
        {
            // The prepared record still holds the token for its default retention.
            _operationalHealth.RecordDeliveryFailure(DiagnosticDeliveryFailureReason.DurableState);
            _logger.LogWarning(exception, "The accepted expiry of a diagnostic report could not be recorded.");
        }

        return true;
    }

    /// <summary>Client errors other than timeout and throttling refuse the report itself.</summary>
    private static bool IsRefusal(HttpStatusCode status) =>
        (int)status is >= 400 and < 500 && status is not HttpStatusCode.RequestTimeout and not HttpStatusCode.TooManyRequests;

    /// <summary>256 random bits, base64url without padding (43 characters).</summary>
    private static string CreateDeletionToken()
    {
        Span<byte> entropy = stackalloc byte[32];
        RandomNumberGenerator.Fill(entropy);
        return Base64Url.EncodeToString(entropy);
    }
}
