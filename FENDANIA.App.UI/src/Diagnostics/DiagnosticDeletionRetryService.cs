using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using FENDANIA.App.Web;
using FENDANIA.Models.Shared.V1.Diagnostics;

namespace FENDANIA.App.UI.Diagnostics;

/// <summary>
/// Asks the service to delete every report whose token is pending deletion, one token at a time,
/// and forgets a token once the service has answered for it. A failed request ends the pass; the
/// remaining tokens are retried after a delay or when new ones are queued.
/// </summary>
public sealed class DiagnosticDeletionRetryService : IDiagnosticDeletionRetryService
{
    private readonly IDiagnosticDeletionTokenStore _tokens;
    private readonly IQuickInstallerClient _client;
    private readonly ILogger<DiagnosticDeletionRetryService> _logger;
    private readonly TimeSpan _retryDelay;
    private readonly IDiagnosticOperationalHealth _operationalHealth;
    private readonly SemaphoreSlim _passGate = new(1, 1);
    private readonly CancellationTokenSource _lifetime = new();
    // One slot that drops further writes: any number of wake-ups before the worker looks count
    // as one.
    private readonly Channel<bool> _wake = Channel.CreateBounded<bool>(new BoundedChannelOptions(1)
    {
        FullMode = BoundedChannelFullMode.DropWrite,
        SingleReader = true,
    });
    private Task? _worker;
    private int _started;
    private int _disposed;

    public DiagnosticDeletionRetryService(
        IDiagnosticDeletionTokenStore tokens,
        IQuickInstallerClient client,
        ILogger<DiagnosticDeletionRetryService> logger)
        : this(tokens, client, logger, TimeSpan.FromMinutes(5))
    {
    }

    internal DiagnosticDeletionRetryService(
        IDiagnosticDeletionTokenStore tokens,
        IQuickInstallerClient client,
        ILogger<DiagnosticDeletionRetryService> logger,
        TimeSpan retryDelay,
        IDiagnosticOperationalHealth? operationalHealth = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(retryDelay, TimeSpan.Zero);
        _tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _retryDelay = retryDelay;
        _operationalHealth = operationalHealth ?? DiagnosticOperationalHealthMeter.Shared;
        _tokens.PendingDeletionAdded += TokensOnPendingDeletionAdded;
    }

    /// <summary>
    /// Starts the background worker once and returns without waiting for the network; its first
    /// pass runs at once.
    /// </summary>
    public Task StartAsync(CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        ct.ThrowIfCancellationRequested();
        if (Interlocked.Exchange(ref _started, 1) == 0)
        {
            _worker = Task.Run(() => RunAsync(_lifetime.Token));
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Durably marks every held token for deletion; the store's event wakes the worker. A failure
    /// reaches the caller, which retries.
    /// </summary>
    public Task RequestDeletionOfAllReportsAsync(CancellationToken ct) => _tokens.QueueAllForDeletionAsync(ct);

    /// <summary>Makes one deletion pass now.</summary>
    public async Task DrainAsync(CancellationToken ct)
    {
        using IDisposable? workScope = DiagnosticWorkScope.Enter();
        await ProcessPendingAsync(ct);
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _tokens.PendingDeletionAdded -= TokensOnPendingDeletionAdded;
        _wake.Writer.TryComplete();
        _lifetime.Cancel();
        if (_worker is { } worker)
        {
            try
            {
                await worker;
            }
            catch (OperationCanceledException)
            {
            }
        }

        _lifetime.Dispose();
    }

    private void TokensOnPendingDeletionAdded(object? sender, EventArgs args) => _wake.Writer.TryWrite(true);

    private async Task RunAsync(CancellationToken ct)
    {
        using IDisposable? workScope = DiagnosticWorkScope.Enter();
        while (true)
        {
            bool settled;
            try
            {
                settled = await ProcessPendingAsync(ct);
            }
            catch (Exception exception) when (!ct.IsCancellationRequested)
            {
                _logger.LogWarning(exception, "A diagnostic-report deletion pass failed.");
                settled = false;
            }

            // Tokens left over are retried after the delay, unless newly queued ones wake the
            // worker sooner.
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
            if (!settled)
            {
                wait.CancelAfter(_retryDelay);
            }

            try
            {
                if (!await _wake.Reader.WaitToReadAsync(wait.Token))
                {
                    return;
                }

                _wake.Reader.TryRead(out _);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
            }
        }
    }

    /// <summary>Returns true when no token is left pending.</summary>
    private async Task<bool> ProcessPendingAsync(CancellationToken ct)
    {
        await _passGate.WaitAsync(ct);
        try
        {
            var pending = await _tokens.GetPendingDeletionTokensAsync(ct);
            var remaining = pending.Count;
            _operationalHealth.ObserveDeletionBacklog(remaining);
            foreach (var token in pending)
            {
                try
                {
                    var response = await _client.DeleteDiagnosticReportAsync(new DiagnosticReportDeleteRequest(token), ct);
                    if (response is not { Deleted: true })
                    {
                        // The service holds no report for this token (never arrived or already
                        // expired), so nothing is left to delete.
                        _logger.LogDebug("The diagnostic service had no report for a pending deletion token.");
                    }

                    await _tokens.MarkDeletedAsync(token, ct);
                    remaining--;
                }
                catch (Exception exception) when (!CancellationClassifier.RepresentsCancellation(exception, ct))
                {
                    _logger.LogInformation(exception, "A diagnostic report could not be deleted yet; the deletion is retried later.");
                    break;
                }
            }

            _operationalHealth.ObserveDeletionBacklog(remaining);
            return remaining == 0;
        }
        finally
        {
            _passGate.Release();
        }
    }
}
