namespace FENDANIA.App.UI.Services;

/// <summary>
/// Shell-side foreground guard: enter/exit the active reference count plus an idle latch
/// guarded by one lock. The 0→1 enter replaces the latch with a new pending source; the 1→0
/// exit completes it outside the lock.
/// </summary>
public sealed class ForegroundActivityGate : IForegroundActivityGate, IDisposable
{
    private readonly object _sync = new();

    /// <summary>
    /// Single admission slot over the 0→1 latch transition. Idle leases hold this slot while
    /// they are alive, so no foreground entry can transition the latch under a held lease.
    /// </summary>
    private readonly SemaphoreSlim _admission = new(1, 1);

    /// <summary>
    /// Starts completed so an idle lease taken before any entry proceeds at once.
    /// </summary>
    private TaskCompletionSource _idle = CompletedSource();
    private int _active;

    /// <summary>True while no foreground consumer holds the gate (the idle latch).</summary>
    public bool IsIdle => Volatile.Read(in _active) == 0;

    /// <summary>Registers a foreground consumer (1→0 edge opens the idle latch). The 0→1 latch
    /// transition runs under the admission slot so it cannot happen while an idle lease is
    /// held.</summary>
    public async Task<IDisposable> EnterAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        lock (_sync)
        {
            // Already active: no transition, no admission needed.
            if (_active > 0)
            {
                _active++;
                return new Lease(this);
            }
        }

        // The fast path failed, so this entry may perform the 0→1 transition; it queues behind any
        // held idle lease.
        await _admission.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            lock (_sync)
            {
                // Count and latch are published together under the admission slot.
                if (_active++ == 0)
                {
                    _idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                }
            }
        }
        finally
        {
            _admission.Release();
        }
        return new Lease(this);
    }

    /// <summary>Waits for the idle latch and claims admission against future foreground
    /// entry (the silent apply precondition).</summary>
    public async Task<IDisposable> AcquireIdleLeaseAsync(CancellationToken ct)
    {
        // The admission slot is taken first and kept while waiting for the latch, so a
        // foreground entry that would rotate the latch waits behind this lease.
        await _admission.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Task idle;
            lock (_sync)
            {
                idle = _idle.Task;
            }
            // Waits outside the lock while still holding admission; an entry already past its fast
            // path can only decrement, so the latch is certain to complete once current holders
            // exit.
            await idle.WaitAsync(ct).ConfigureAwait(false);
            return new AdmissionLease(_admission);
        }
        catch
        {
            // Cancellation or failure while waiting hands back the slot so entries are not blocked
            // for good.
            _admission.Release();
            throw;
        }
    }

    /// <summary>Synchronously claims admission only when the gate is idle: returns a held
    /// lease on success, else <c>null</c> — no queueing. The caller backs off to the next
    /// scheduled attempt.</summary>
    public IDisposable? TryAcquireIdleLease()
    {
        // Zero timeout makes this a non-blocking probe; a busy slot means another lease or a latch
        // rotation is in progress, so the caller backs off.
        if (!_admission.Wait(0))
        {
            return null;
        }
        lock (_sync)
        {
            if (_active == 0)
            {
                return new AdmissionLease(_admission);
            }
        }
        // Admission was taken but the gate is busy, so the slot is given back before reporting
        // failure.
        _admission.Release();
        return null;
    }

    /// <summary>Enters the foreground from an idle lease without releasing admission first:
    /// no waiter admits between the idle claim and the foreground entry. 0→1 rotates the latch,
    /// then the lease is consumed.</summary>
    public IDisposable EnterFromIdleLease(IDisposable idleLease)
    {
        ArgumentNullException.ThrowIfNull(idleLease);
        // Rejects a foreign, disposed or already-entered lease, so a slot this caller does not own
        // is never released.
        if (idleLease is not AdmissionLease held || !held.IsHeld || !held.BelongsTo(_admission))
        {
            throw new ArgumentException("The lease is not a held idle lease from this gate.", nameof(idleLease));
        }
        lock (_sync)
        {
            // The count is taken before the slot is released, so a waiting idle lease sees an
            // active gate rather than a stale completed latch.
            if (_active++ == 0)
            {
                _idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }
        held.Dispose(); // releases the admission slot now that the foreground count is taken
        return new Lease(this);
    }

    public void Dispose()
    {
        // Owner-only teardown: disposal is the caller's responsibility once all lease holders
        // are gone.
        _admission.Dispose();
    }

    private sealed class Lease(ForegroundActivityGate owner) : IDisposable
    {
        private ForegroundActivityGate? _owner = owner;

        public void Dispose()
        {
            // Exchange makes a second Dispose a no-op, so one lease never decrements the count
            // twice.
            var prior = Interlocked.Exchange(ref _owner, null);
            prior?.Exit();
        }
    }

    /// <summary>
    /// Idle claim held by the silent apply: while held, the admission slot is taken, so no
    /// foreground entry can transition the latch. Releasing admits the next waiter.
    /// </summary>
    private sealed class AdmissionLease(SemaphoreSlim admission) : IDisposable
    {
        private SemaphoreSlim? _admission = admission;

        /// <summary>True while this lease owns the admission slot (not yet released/entered).</summary>
        public bool IsHeld => Volatile.Read(in _admission) is not null;

        /// <summary>True while this lease still owns the given gate's admission slot (reference
        /// equality).</summary>
        public bool BelongsTo(SemaphoreSlim owner) => ReferenceEquals(Volatile.Read(in _admission), owner);

        public void Dispose()
        {
            // Exchange clears the slot exactly once; later IsHeld and BelongsTo return false.
            var prior = Interlocked.Exchange(ref _admission, null);
            prior?.Release();
        }
    }

    private void Exit()
    {
        TaskCompletionSource? toComplete = null;
        lock (_sync)
        {
            // Count and latch read under one lock, so an exit racing an entry cannot complete a
            // latch the entry just replaced.
            if (--_active == 0)
            {
                toComplete = _idle; // 1→0: complete the latch
            }
        }
        toComplete?.TrySetResult(); // outside the lock: continuations may touch shared state
    }

    private static TaskCompletionSource CompletedSource()
    {
        // Asynchronous continuations keep the completer from running awaiting code inline.
        var source = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        source.SetResult();
        return source;
    }
}
