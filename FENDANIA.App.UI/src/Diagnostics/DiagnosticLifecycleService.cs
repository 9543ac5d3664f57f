/*
 * Turns the loss of fresh affirmative diagnostic consent into a durably recorded request to delete
 * all reports, and publishes delivery-failure counts and the deletion backlog as metrics. The
 * lifecycle service subscribes to consent changes in its constructor. StartAsync starts the
 * deletion service and then schedules a request if consent is already not fresh, and a later
 * fresh-to-not-fresh change schedules one as well. Each scheduled request replaces the task that
 * WhenDeletionRequestRecordedAsync returns. Requests pass one at a time through a single-slot gate
 * and are retried after a delay until they succeed or the service is disposed. The meter class
 * maps each failure reason to its own counter and exposes the last observed backlog through an
 * observable gauge.
 */
using Microsoft.Extensions.Logging;
using System.Diagnostics.Metrics;

namespace FENDANIA.App.UI.Diagnostics;

/// <summary>
/// Reconciles persisted deletion intent and reacts to any withdrawal of current consent.
/// Consent flips fail closed immediately; durable deletion-intent persistence retries until recorded.
/// </summary>
public sealed class DiagnosticLifecycleService : IDiagnosticLifecycleService, IDisposable
{
    private readonly IDiagnosticConsentSource _consent;
    private readonly IDiagnosticDeletionRetryService _deletion;
    private readonly ILogger<DiagnosticLifecycleService> _logger;
    private readonly TimeSpan _persistenceRetryDelay;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Guards _lastDeletionRequest and _disposed together, so no request is scheduled after Dispose
    /// and Dispose unsubscribes and cancels only once.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Lets only one deletion call run at a time; overlapping scheduled requests wait here instead
    /// of running concurrently.
    /// </summary>
    private readonly SemaphoreSlim _requestGate = new(1, 1);
    /// <summary>
    /// Cancelled by Dispose and linked into every retry loop, so pending gate waits and retry
    /// delays stop at shutdown.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private Task _lastDeletionRequest = Task.CompletedTask;
    private bool _disposed;

    /// <summary>Creates a new <see cref="DiagnosticLifecycleService"/> with its required dependencies.</summary>
    public DiagnosticLifecycleService(IDiagnosticConsentSource consent, IDiagnosticDeletionRetryService deletion,
        ILogger<DiagnosticLifecycleService> logger)
        : this(consent, deletion, logger, TimeSpan.FromSeconds(5), (delay, ct) => Task.Delay(delay, ct))
    {
    }

    // Test seam: avoid a five-second production default while still exercising retry ordering.
    internal DiagnosticLifecycleService(IDiagnosticConsentSource consent, IDiagnosticDeletionRetryService deletion,
        ILogger<DiagnosticLifecycleService> logger, TimeSpan persistenceRetryDelay,
        Func<TimeSpan, CancellationToken, Task> delay)
    {
        // A negative delay is rejected; zero is allowed and makes retries immediate.
        ArgumentOutOfRangeException.ThrowIfLessThan(persistenceRetryDelay, TimeSpan.Zero);
        _consent = consent ?? throw new ArgumentNullException(nameof(consent));
        _deletion = deletion ?? throw new ArgumentNullException(nameof(deletion));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _persistenceRetryDelay = persistenceRetryDelay;
        _delay = delay ?? throw new ArgumentNullException(nameof(delay));
        // Because the subscription starts here, a withdrawal raised before StartAsync still
        // schedules a request.
        _consent.Changed += ConsentOnChanged;
    }

    public async Task StartAsync(CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _deletion.StartAsync(ct);

        // Tampering or a downgrade can also fail closed without raising a change event later.
        if (!_consent.HasFreshAffirmativeConsent)
        {
            // The request is not tied to the start token, so it keeps retrying after StartAsync
            // returns; only Dispose stops it.
            ScheduleDeletionRequest(CancellationToken.None);
        }
    }

    public Task WhenDeletionRequestRecordedAsync(CancellationToken ct)
    {
        Task pending;
        lock (_sync)
        {
            pending = _lastDeletionRequest;
        }

        // Only the request that was newest when the lock was taken is awaited, and the caller's
        // token cancels just this wait, not the request itself.
        return pending.WaitAsync(ct);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _consent.Changed -= ConsentOnChanged;
            // Cancelling inside the lock, after _disposed is set, means no new request can start
            // with a live lifetime token.
            _lifetime.Cancel();
        }

        _lifetime.Dispose();
        // Do not wait here: a hung deletion request must not block application shutdown.
    }

    private void ConsentOnChanged(object? sender, DiagnosticConsentChangedEventArgs args)
    {
        // Only a fresh-to-not-fresh transition triggers a request; a change between two non-fresh
        // states schedules nothing.
        if (args.Previous.IsFreshAffirmative && !args.Current.IsFreshAffirmative)
        {
            ScheduleDeletionRequest(CancellationToken.None);
        }
    }

    private void ScheduleDeletionRequest(CancellationToken ct)
    {
        lock (_sync)
        {
            if (!_disposed)
            {
                // The previous request is neither awaited nor cancelled; both keep running, one
                // after the other through _requestGate.
                _lastDeletionRequest = RecordDeletionRequestAsync(ct);
            }
        }
    }

    private async Task RecordDeletionRequestAsync(CancellationToken ct)
    {
        using IDisposable? workScope = DiagnosticWorkScope.Enter();
        using CancellationTokenSource linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(ct, _lifetime.Token);
        CancellationToken retryToken = linkedCancellation.Token;

        while (true)
        {
            try
            {
                await _requestGate.WaitAsync(retryToken);
                try
                {
                    await _deletion.RequestDeletionOfAllReportsAsync(retryToken);
                    break;
                }
                finally
                {
                    _requestGate.Release();
                }
            }
            catch (OperationCanceledException) when (retryToken.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception exception)
            {
                _logger.LogError(
                    exception,
                    "Could not durably queue diagnostic-report deletion after consent withdrawal; retrying.");
                // The delay uses the linked token, so a Dispose during the wait ends the loop with
                // cancellation.
                await _delay(_persistenceRetryDelay, retryToken);
            }
        }
    }
}

internal sealed class DiagnosticOperationalHealthMeter : IDiagnosticOperationalHealth
{
    private const string MeterName = "QuickInstaller.Diagnostics.Client";
    /// <summary>
    /// One static meter serves the Shared instance for the whole process.
    /// </summary>
    private static readonly Meter SharedMeter = new(MeterName);
    internal static IDiagnosticOperationalHealth Shared { get; } = new DiagnosticOperationalHealthMeter(SharedMeter);
    private readonly Counter<long> _transportDeliveryFailures;
    private readonly Counter<long> _rejectedDeliveryFailures;
    private readonly Counter<long> _durableStateDeliveryFailures;
    private readonly ObservableGauge<long> _deletionBacklog;
    private long _currentDeletionBacklog;

    internal DiagnosticOperationalHealthMeter(Meter meter)
    {
        ArgumentNullException.ThrowIfNull(meter);
        _transportDeliveryFailures = meter.CreateCounter<long>(
            "quickinstaller.diagnostic.delivery.failures.transport", "{attempt}");
        _rejectedDeliveryFailures = meter.CreateCounter<long>(
            "quickinstaller.diagnostic.delivery.failures.rejected", "{attempt}");
        _durableStateDeliveryFailures = meter.CreateCounter<long>(
            "quickinstaller.diagnostic.delivery.failures.durable_state", "{attempt}");
        // The gauge reports the last value given to ObserveDeletionBacklog, which is 0 until the
        // first call.
        _deletionBacklog = meter.CreateObservableGauge(
            "quickinstaller.diagnostic.deletion.backlog",
            () => Volatile.Read(in _currentDeletionBacklog),
            "{report}");
    }

    public void RecordDeliveryFailure(DiagnosticDeliveryFailureReason reason)
    {
        // An undefined reason throws before any counter is incremented.
        Counter<long> counter = reason switch
        {
            DiagnosticDeliveryFailureReason.Transport => _transportDeliveryFailures,
            DiagnosticDeliveryFailureReason.RejectedResponse => _rejectedDeliveryFailures,
            DiagnosticDeliveryFailureReason.DurableState => _durableStateDeliveryFailures,
            _ => throw new ArgumentOutOfRangeException(nameof(reason), reason, null)
        };
        counter.Add(1);
    }

    public void ObserveDeletionBacklog(int currentCount)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(currentCount);
        // Each call replaces the stored count rather than adding to it; for example, observing 3
        // and then 1 leaves the gauge at 1.
        Volatile.Write(ref _currentDeletionBacklog, currentCount);
    }
}
