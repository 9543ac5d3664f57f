/*
 * Runs at most one scheduled update at a time, and each run must hold an idle lease from the
 * foreground activity gate. Callers either call RunAsync, or call TryReserve and then commit or
 * dispose the reservation. Committing starts the run on the thread pool, records its task under
 * the request id, and raises RunAccepted outside the lock. RequestStop blocks new reservations,
 * drops a pending one and cancels the running one. All shared fields are read and written under
 * _sync.
 */
using Microsoft.Extensions.Logging;

namespace FENDANIA.App.UI.Services;

public sealed class ScheduledClientSession : IScheduledClientSession
{
    private readonly Func<IScheduledUpdateRuntime> _runtimeFactory;
    private readonly IForegroundActivityGate _activity;
    private readonly ILogger<ScheduledClientSession>? _logger;
    private readonly object _sync = new();
    /// <summary>
    /// Request history is capped at 64 entries. When it is full, Commit removes the first key in
    /// enumeration order before adding the new one.
    /// </summary>
    private readonly Dictionary<Guid, (ScheduledUpdateSelection Selection, Task<int> Completion)> _requests = [];
    private Task<int>? _active;
    private Reservation? _reserved;
    private bool _stopping;
    private CancellationTokenSource? _runCancellation;

    public ScheduledClientSession(
        Func<IScheduledUpdateRuntime> runtimeFactory,
        IForegroundActivityGate activity,
        ILogger<ScheduledClientSession>? logger = null)
    {
        _runtimeFactory = runtimeFactory;
        _activity = activity;
        _logger = logger;
    }

    public event Action<Guid, Task<int>>? RunAccepted;

    public bool IsRunning
    {
        get
        {
            lock (_sync)
            {
                // A finished run no longer counts as active, even though it stays in _requests.
                return _active is { IsCompleted: false };
            }
        }
    }

    public Task<int> RunAsync(Guid requestId, ScheduledUpdateSelection selection)
    {
        if (requestId == Guid.Empty || !ScheduledUpdateSelectionContract.IsValid(selection))
        {
            // 2 means an empty id or an invalid selection. No reservation is attempted.
            return Task.FromResult(2);
        }

        var reservation = TryReserve(requestId, selection);
        if (reservation is null)
        {
            // 7 means the session refused the request: it is stopping, busy, already reserved, not
            // idle, or the id was reused with another selection.
            return Task.FromResult(7);
        }

        try
        {
            // Commit has already claimed the owner and lease. So the Dispose in finally only
            // releases a lease that a throwing commit never took, and it does nothing for a
            // CompletedReservation.
            return reservation.CommitAsync();
        }
        finally
        {
            reservation.Dispose();
        }
    }

    public IScheduledClientReservation? TryReserve(
        Guid requestId,
        ScheduledUpdateSelection selection)
    {
        lock (_sync)
        {
            if (requestId == Guid.Empty
                || !ScheduledUpdateSelectionContract.IsValid(selection))
            {
                return null;
            }

            // Repeated ids are checked before the stopping and busy checks. A repeat with an equal
            // selection therefore always gets the recorded task back, even after RequestStop.
            if (_requests.TryGetValue(requestId, out var existing))
            {
                return existing.Selection == selection
                    ? new CompletedReservation(existing.Completion)
                    : null;
            }

            if (_stopping || _active is { IsCompleted: false } || _reserved is not null)
            {
                return null;
            }

            // A null lease means the gate is not idle, so nothing is reserved.
            var idle = _activity.TryAcquireIdleLease();
            if (idle is null)
            {
                return null;
            }

            _reserved = new Reservation(this, requestId, selection, idle);
            return _reserved;
        }
    }

    private Task<int> Commit(Reservation reservation)
    {
        Task<int> run;
        lock (_sync)
        {
            // A reservation that RequestStop or Abort has already cleared cannot start a run.
            if (!ReferenceEquals(_reserved, reservation))
            {
                return Task.FromResult(7);
            }

            _reserved = null;
            // The lease is taken out so the reservation's Dispose cannot release it. From here
            // ExecuteAsync owns and disposes it.
            var idle = reservation.TakeIdleLease();
            if (_requests.Count == 64)
            {
                _requests.Remove(_requests.Keys.First());
            }

            var cancellation = new CancellationTokenSource();
            _runCancellation = cancellation;
            // The task is created and recorded inside the lock, so no other caller can reserve
            // between starting the run and setting _active.
            run = Task.Run(() => ExecuteAsync(
                reservation.Selection,
                idle,
                cancellation));
            _active = run;
            _requests.Add(reservation.RequestId, (reservation.Selection, run));
        }

        // The event is raised outside the lock, so handlers cannot deadlock against _sync.
        RunAccepted?.Invoke(reservation.RequestId, run);
        return run;
    }

    private void Abort(Reservation reservation)
    {
        lock (_sync)
        {
            if (ReferenceEquals(_reserved, reservation))
            {
                _reserved = null;
            }
        }
    }

    private async Task<int> ExecuteAsync(
        ScheduledUpdateSelection selection,
        IDisposable idle,
        CancellationTokenSource cancellation)
    {
        // The lease is released however the run ends, after the inner activity scope closes.
        using (idle)
        {
            try
            {
                using (_activity.EnterFromIdleLease(idle))
                {
                    using var runtime = _runtimeFactory();
                    var result = await runtime.RunAsync(selection, cancellation.Token)
                        .ConfigureAwait(false);
                    // 0 when no item failed, otherwise 1.
                    return result.FailedCount == 0
                        ? 0
                        : 1;
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // The filter returns 4 only when this run's own token was cancelled. Any other
                // cancellation falls through to 5.
                _logger?.LogInformation(
                    "Scheduled update run cancelled because the client is closing.");
                return 4;
            }
            catch (Exception exception)
            {
                _logger?.LogError(
                    exception,
                    "Scheduled update client execution failed at {Stage}.",
                    "ClientSession");
                return 5;
            }
            finally
            {
                lock (_sync)
                {
                    // The source is cleared only if it still belongs to this run.
                    if (ReferenceEquals(_runCancellation, cancellation))
                    {
                        _runCancellation = null;
                    }
                }

                cancellation.Dispose();
            }
        }
    }

    public void RequestStop()
    {
        Reservation? reserved;
        CancellationTokenSource? cancellation;
        lock (_sync)
        {
            // _stopping is never reset, so this instance starts no further runs.
            _stopping = true;
            reserved = _reserved;
            _reserved = null;
            cancellation = _runCancellation;
        }

        // _reserved is already cleared, so Abort does nothing here, and disposing only releases
        // the pending idle lease.
        reserved?.Dispose();
        try
        {
            cancellation?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The worker may have completed and removed its token source.
        }
    }

    public void Dispose()
    {
        RequestStop();
    }

    /// <summary>
    /// The owner and the lease are each claimed once through Interlocked.Exchange. Whichever of
    /// CommitAsync or Dispose claims the owner first decides whether the run starts.
    /// </summary>
    private sealed class Reservation : IScheduledClientReservation
    {
        private ScheduledClientSession? _owner;
        private IDisposable? _idle;

        public Reservation(
            ScheduledClientSession owner,
            Guid requestId,
            ScheduledUpdateSelection selection,
            IDisposable idle)
        {
            _owner = owner;
            _idle = idle;
            RequestId = requestId;
            Selection = selection;
        }

        public Guid RequestId { get; }

        public ScheduledUpdateSelection Selection { get; }

        public Task<int> CommitAsync()
        {
            var owner = Interlocked.Exchange(ref _owner, null);
            // A second CommitAsync, or one after Dispose, gets 7.
            return owner?.Commit(this)
                   ?? Task.FromResult(7);
        }

        public IDisposable TakeIdleLease()
        {
            // This throws if Dispose already released the lease.
            return Interlocked.Exchange(ref _idle, null)
                   ?? throw new InvalidOperationException(
                       "The scheduled reservation has no idle lease.");
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref _owner, null)?.Abort(this);
            Interlocked.Exchange(ref _idle, null)?.Dispose();
        }
    }

    /// <summary>
    /// Wraps a recorded task for a repeated request. It holds no lease, so disposing it releases
    /// nothing.
    /// </summary>
    private sealed class CompletedReservation(Task<int> completion) : IScheduledClientReservation
    {
        public Task<int> CommitAsync()
        {
            return completion;
        }

        public void Dispose()
        {
        }
    }
}
