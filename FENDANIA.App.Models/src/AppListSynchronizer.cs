/*
 * Runs installed-application list synchronization as one background pump that captures a snapshot
 * through the adapter, applies it against the last committed snapshot, and then commits it. Every
 * trigger bumps a dirty revision under a single lock: a dirty notification, an explicit full sync
 * or reconcile, or a deferral release. The pump covers revisions up to a target and advances the
 * processed revision when it commits. Explicit requests own one revision and a completion that
 * succeeds on commit, faults on failure or is cancelled, and cancelled revisions cut runs short so
 * no run covers them. Deferral leases hold off new runs, and waiters watch a state-changed signal
 * that is replaced on every change.
 */
using System.Collections.Concurrent;


namespace FENDANIA.App.Models;

/// <summary>
/// Manages point-in-time installed-application snapshot captures and signal-driven list reconciliation.
/// </summary>
public sealed class AppListSynchronizer<TSnapshot> : IAppListSynchronizer
{
    /// <summary>
    /// The one lock for every mutable field below. Methods ending in NoLock expect the caller to
    /// hold it, and the adapter is always called outside it.
    /// </summary>
    private readonly object _gate = new();
    private readonly IAppListSyncAdapter<TSnapshot> _adapter;
    private readonly bool _runReconciliationBelowNormal;
    /// <summary>
    /// Requests from FullSyncAsync and ReconcileAsync, keyed by their own revision. An entry is
    /// removed when its request reaches Completed.
    /// </summary>
    private readonly Dictionary<long, OwnedRequest> _ownedRequests = [];
    /// <summary>
    /// Revisions whose requests were cancelled before being claimed. They are skipped once the
    /// processed revision reaches them, and the first one above it caps the next run's target.
    /// </summary>
    private readonly SortedSet<long> _cancelledRevisions = [];
    /// <summary>
    /// Revisions that asked for a full sync. A run is a full sync if any of them is at or below its
    /// target.
    /// </summary>
    private readonly SortedSet<long> _pendingFullSyncRevisions = [];
    private Task? _pumpTask;
    private CancellationTokenSource? _runCancellation;
    /// <summary>
    /// Replaced on every state change. A waiter takes the current task under the lock and wakes on
    /// the next change.
    /// </summary>
    private TaskCompletionSource _stateChanged = CreateSignal();
    private TSnapshot? _committedSnapshot;
    /// <summary>
    /// Needed because default(TSnapshot) alone cannot tell "nothing committed yet" from a committed
    /// default value.
    /// </summary>
    private bool _hasCommittedSnapshot;
    private bool _disposed;
    /// <summary>
    /// Set once the active run has claimed its requests. After that, request cancellation, full
    /// sync supersession and disposal no longer cancel the run.
    /// </summary>
    private bool _activeCommitClaimed;
    /// <summary>
    /// Tells the active run to throw away its result instead of claiming and committing.
    /// </summary>
    private bool _activeSuperseded;
    /// <summary>
    /// Number of outstanding deferral leases. While it is nonzero, no new run starts.
    /// </summary>
    private int _deferralCount;
    /// <summary>
    /// Counts every trigger. Work exists while it is greater than _processedRevision, which is the
    /// highest revision either committed or skipped as cancelled.
    /// </summary>
    private long _dirtyRevision;
    private long _processedRevision;
    /// <summary>
    /// Counts successful commits and is passed to OnCommittedAsync. It differs from the revisions
    /// because one commit can cover many of them.
    /// </summary>
    private long _committedRevision;
    /// <summary>
    /// Target of the last failed run. FlushAsync waiters asking for this revision or lower receive
    /// the failure.
    /// </summary>
    private long _failedRevision;
    /// <summary>
    /// Dirty revision seen when the failed run started. The pump restarts only after the dirty
    /// revision moves past it, or after _failure is cleared.
    /// </summary>
    private long _failedDirtyRevision;
    /// <summary>
    /// First and target revisions of the run in progress, both zero when no run is active. They
    /// decide whether cancelling a request must also cancel the run.
    /// </summary>
    private long _activeFirstRevision;
    private long _activeTargetRevision;
    /// <summary>
    /// Completed in the run's finally block whatever the outcome, so waiting on it means waiting
    /// for that iteration to end.
    /// </summary>
    private TaskCompletionSource? _activeRunCompleted;
    private Exception? _failure;

    /// <summary>
    /// Initializes a synchronizer for an adapter-specific snapshot type.
    /// </summary>
    public AppListSynchronizer(
        IAppListSyncAdapter<TSnapshot> adapter,
        bool runReconciliationBelowNormal = false)
    {
        _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
        _runReconciliationBelowNormal = runReconciliationBelowNormal;
    }

    /// <inheritdoc />
    public void NotifySourceDirty()
    {
        // No owned request is made here, so no caller waits on this revision directly. Clearing
        // _failure lets the pump start again after a failed run.
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _dirtyRevision++;
            _failure = null;
            EnsurePumpNoLock();
            SignalStateChangedNoLock();
        }
    }

    /// <inheritdoc />
    public Task FullSyncAsync(CancellationToken cancellationToken)
    {
        return RequestRunAsync(fullSync: true, cancellationToken);
    }

    /// <inheritdoc />
    public Task ReconcileAsync(CancellationToken cancellationToken)
    {
        return RequestRunAsync(fullSync: false, cancellationToken);
    }

    /// <summary>
    /// Each call takes a fresh revision, so it is satisfied only by a run whose target reaches that
    /// revision. For example, with dirty at 5 and a run covering 3 to 5 active, a reconcile gets
    /// revision 6 and waits for the next run.
    /// </summary>
    private Task RequestRunAsync(bool fullSync, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        CancellationTokenSource? activeToCancel;
        OwnedRequest request;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            long revision = ++_dirtyRevision;
            request = new OwnedRequest(revision);
            _ownedRequests.Add(revision, request);
            if (fullSync)
            {
                _pendingFullSyncRevisions.Add(revision);
            }

            _failure = null;
            // A full sync cancels an unclaimed active run and marks it superseded, so that run's
            // result is discarded and the next run's target includes the full sync. Once the
            // commit is claimed, the run finishes and the full sync follows it.
            if (fullSync && _runCancellation is not null && !_activeCommitClaimed)
            {
                _activeSuperseded = true;
                activeToCancel = _runCancellation;
            }
            else
            {
                activeToCancel = null;
            }

            EnsurePumpNoLock();
            SignalStateChangedNoLock();
        }

        // Cancel runs registered callbacks synchronously, so it is called only after the lock is
        // released.
        CancelActiveRun(activeToCancel);
        return WaitForOwnedRequestAsync(request, cancellationToken);
    }

    private async Task WaitForOwnedRequestAsync(
        OwnedRequest request,
        CancellationToken cancellationToken)
    {
        using CancellationTokenRegistration registration = cancellationToken.Register(
            () => CancelOwnedRequest(request, cancellationToken));
        // If the token is already cancelled, Register invokes the callback synchronously before
        // this await.
        await request.Completion.Task.ConfigureAwait(false);
    }

    private void CancelOwnedRequest(OwnedRequest request, CancellationToken cancellationToken)
    {
        CancellationTokenSource? activeHandle = null;
        Task? activeCompletion = null;
        lock (_gate)
        {
            // Only a Pending request can be cancelled. A CommitClaimed request finishes with the
            // run's outcome, and a Completed one is final.
            if (_disposed || request.State != OwnedRequestState.Pending)
            {
                return;
            }

            request.State = OwnedRequestState.Cancelling;
            _cancelledRevisions.Add(request.Revision);
            _pendingFullSyncRevisions.Remove(request.Revision);
            // Example: the active run covers 4 to 7 and revision 6 is cancelled. The run is
            // cancelled, the next target becomes 5, revision 6 is skipped after that commit, and
            // revision 7 runs on its own.
            if (_activeFirstRevision != 0
                && _activeFirstRevision <= request.Revision
                && request.Revision <= _activeTargetRevision
                && !_activeCommitClaimed)
            {
                activeHandle = _runCancellation;
                activeCompletion = _activeRunCompleted?.Task;
            }
            // If the cancelled revision is processed plus one, it is consumed here at once.
            AdvanceCancelledRevisionsNoLock();
            EnsurePumpNoLock();
            SignalStateChangedNoLock();
        }

        CancelActiveRun(activeHandle);
        if (activeCompletion is null)
        {
            // With no active run to wait for, the request's task is cancelled right away.
            CompleteCancelledRequest(request, cancellationToken);
            return;
        }

        // The request's cancellation is reported only after the covering run has ended, so the
        // adapter is not still working on it. runCompleted is always set in the pump's finally, so
        // this await ends.
        _ = CompleteCancelledRequestAfterRunAsync(request, activeCompletion, cancellationToken);
    }

    private async Task CompleteCancelledRequestAfterRunAsync(
        OwnedRequest request,
        Task activeRun,
        CancellationToken cancellationToken)
    {
        await activeRun.ConfigureAwait(false);
        CompleteCancelledRequest(request, cancellationToken);
    }

    private void CompleteCancelledRequest(OwnedRequest request, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // DisposeAsync may already have completed a Cancelling request, and this check keeps
            // it from being completed twice.
            if (request.State != OwnedRequestState.Cancelling)
            {
                return;
            }
            request.State = OwnedRequestState.Completed;
            _ownedRequests.Remove(request.Revision);
        }
        // The task is completed outside the lock. Its continuations run asynchronously anyway.
        request.Completion.TrySetCanceled(cancellationToken);
    }

    /// <inheritdoc />
    public async ValueTask<IAsyncDisposable> DeferChangesAsync(
        AppMutationReason reason,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Task? activeRun;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The count goes up before waiting so no new run can start. Once the active run ends,
            // nothing else publishes until the lease is released.
            _deferralCount++;
            activeRun = _activeRunCompleted?.Task;
        }

        try
        {
            if (activeRun is not null)
            {
                // The named operation contains its complete reconciliation run. While it owns the
                // Qi and IT edits, no automatic run may publish concurrently with those recursive
                // phases. New dirty notifications remain queued and cannot supersede this run.
                await activeRun.WaitAsync(cancellationToken).ConfigureAwait(false);
            }

            // Disposing the lease releases this deferral once. When the last deferral is released,
            // a new revision is queued.
            return new DeferralLease(this, reason);
        }
        catch
        {
            // A cancelled or failed wait gives the count back. If it was the last deferral, this
            // also bumps the revision and starts a run.
            ReleaseDeferral();
            throw;
        }
    }

    /// <inheritdoc />
    public Task FlushAsync(CancellationToken cancellationToken)
    {
        long requestedRevision;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The target is fixed now, so notifications that arrive later do not extend the wait.
            // While deferred, the pump cannot start and the flush waits until release.
            requestedRevision = _dirtyRevision;
            EnsurePumpNoLock();
        }

        return WaitForRevisionAsync(requestedRevision, cancellationToken);
    }

    private async Task WaitForRevisionAsync(long requestedRevision, CancellationToken cancellationToken)
    {
        while (true)
        {
            Task stateChanged;
            lock (_gate)
            {
                if (_disposed)
                {
                    throw new OperationCanceledException(
                        "Application-list synchronization was cancelled during shutdown.");
                }

                // Each check and its signal capture happen under the same lock, so no change
                // between them can be missed.
                if (_processedRevision >= requestedRevision)
                {
                    return;
                }

                // The flush fails only if the failed run's target reached the requested revision.
                // Otherwise it keeps waiting for later work.
                if (_failure is not null && _failedRevision >= requestedRevision)
                {
                    throw new InvalidOperationException(
                        "Application-list synchronization failed.",
                        _failure);
                }

                stateChanged = _stateChanged.Task;
            }

            await stateChanged.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private void EnsurePumpNoLock()
    {
        AdvanceCancelledRevisionsNoLock();
        // After a failure, work resumes only once a revision newer than those known when the failed
        // run started arrives. This stops a failing adapter from being retried in a tight loop.
        bool hasWork = !_disposed
            && _deferralCount == 0
            && _dirtyRevision > _processedRevision
            && (_failure is null || _dirtyRevision > _failedDirtyRevision);
        // Only one pump runs at a time. A completed task counts as not running, even if the pump
        // has not yet cleared the field.
        bool pumpRunning = _pumpTask is not null && !_pumpTask.IsCompleted;
        if (!hasWork || pumpRunning)
        {
            return;
        }

        _pumpTask = Task.Run(PumpAsync);
    }

    private void AdvanceCancelledRevisionsNoLock()
    {
        // Example: processed is 3 and the cancelled set is {4, 5, 7}. Processed becomes 5, and 7
        // stays until 6 is processed.
        while (_cancelledRevisions.Remove(_processedRevision + 1))
        {
            _processedRevision++;
        }
    }

    private long GetTargetRevisionNoLock()
    {
        // The sorted set is walked in ascending order, so the target stops just below the first
        // cancelled revision above processed. Example: processed 3, cancelled {6}, dirty 9 gives a
        // target of 5.
        foreach (long cancellationRevision in _cancelledRevisions)
        {
            if (cancellationRevision > _processedRevision)
            {
                return cancellationRevision - 1;
            }
        }
        return _dirtyRevision;
    }

    private bool RunContainsCancelledRevisionNoLock(long firstRevision, long targetRevision)
    {
        // Called after apply. A request inside the range that was cancelled during the run stops
        // it from committing.
        return _cancelledRevisions.Any(revision =>
            revision >= firstRevision && revision <= targetRevision);
    }

    private async Task PumpAsync()
    {
        while (true)
        {
            long targetRevision;
            TSnapshot? committedSnapshot;
            bool hasCommittedSnapshot;
            bool fullSync;
            CancellationTokenSource runCancellation;
            long nextCommittedRevision;
            long firstRevision;
            long startDirtyRevision;
            TaskCompletionSource runCompleted;
            lock (_gate)
            {
                // The state is read once under the lock so the adapter calls below work on a
                // consistent set of values.
                AdvanceCancelledRevisionsNoLock();
                bool hasWork = !_disposed
                    && _deferralCount == 0
                    && _dirtyRevision > _processedRevision
                    && (_failure is null || _dirtyRevision > _failedDirtyRevision);
                if (!hasWork)
                {
                    _pumpTask = null;
                    SignalStateChangedNoLock();
                    break;
                }

                firstRevision = _processedRevision + 1;
                startDirtyRevision = _dirtyRevision;
                targetRevision = GetTargetRevisionNoLock();
                nextCommittedRevision = _committedRevision + 1;
                // A full sync is taken only if a pending full sync revision falls inside this
                // target. Any full sync revisions beyond the target wait for a later run.
                fullSync = _pendingFullSyncRevisions.Any(revision => revision <= targetRevision);
                hasCommittedSnapshot = _hasCommittedSnapshot;
                committedSnapshot = _committedSnapshot;
                // A new token source is made for each run, so cancelling a finished run never
                // affects the next one.
                _runCancellation = runCancellation = new CancellationTokenSource();
                _activeFirstRevision = firstRevision;
                _activeTargetRevision = targetRevision;
                _activeCommitClaimed = false;
                _activeSuperseded = false;
                _activeRunCompleted = runCompleted = CreateSignal();
            }

            using DedicatedThreadTaskScheduler? maintenanceScheduler =
                !fullSync && _runReconciliationBelowNormal
                    ? new DedicatedThreadTaskScheduler(
                        ThreadPriority.BelowNormal,
                        "QuickInstaller app-list maintenance")
                    : null;
            // Only reconciliation runs, and only when configured, go to a per-iteration
            // below-normal thread. That scheduler is disposed when the loop body ends, after the
            // finally block.
            try
            {
                // Capture gets the last committed snapshot so it can base its result on it.
                // Nothing is published until the commit below.
                TSnapshot capturedSnapshot = await RunOnSchedulerAsync(
                    maintenanceScheduler,
                    () => _adapter.CaptureAsync(
                        committedSnapshot,
                        hasCommittedSnapshot,
                        fullSync,
                        runCancellation.Token)).ConfigureAwait(false);
                await RunOnSchedulerAsync(
                    maintenanceScheduler,
                    () => _adapter.ApplyAsync(
                        committedSnapshot,
                        hasCommittedSnapshot,
                        capturedSnapshot,
                        fullSync,
                        runCancellation.Token)).ConfigureAwait(false);

                lock (_gate)
                {
                    // continue still runs the finally block, which ends this run. The next
                    // iteration then recomputes the target, and the requests here remain Pending.
                    if (_activeSuperseded || RunContainsCancelledRevisionNoLock(firstRevision, targetRevision))
                    {
                        continue;
                    }

                    // Claim the requests covered by this target before committing it. Dirty
                    // notifications accepted while the adapter is applying this target retain their
                    // own independent completions for the later run that observes them.
                    _activeCommitClaimed = true;
                    foreach (OwnedRequest request in _ownedRequests.Values.Where(request =>
                        request.Revision <= targetRevision
                        && request.State == OwnedRequestState.Pending))
                    {
                        request.State = OwnedRequestState.CommitClaimed;
                    }
                }

                // If this throws, the general catch faults the claimed requests and the snapshot
                // stays uncommitted.
                await RunOnSchedulerAsync(
                    maintenanceScheduler,
                    () => _adapter.OnCommittedAsync(
                        nextCommittedRevision,
                        capturedSnapshot,
                        runCancellation.Token)).ConfigureAwait(false);

                lock (_gate)
                {
                    _committedSnapshot = capturedSnapshot;
                    _hasCommittedSnapshot = true;
                    // Every revision up to the target is now covered. Cancelled revisions just
                    // above it are consumed next.
                    _processedRevision = Math.Max(_processedRevision, targetRevision);
                    _committedRevision = nextCommittedRevision;
                    _failure = null;
                    _pendingFullSyncRevisions.RemoveWhere(revision => revision <= targetRevision);
                    CompleteCommittedRequestsNoLock(targetRevision);
                    AdvanceCancelledRevisionsNoLock();
                    SignalStateChangedNoLock();
                }
            }
            catch (OperationCanceledException) when (runCancellation.IsCancellationRequested)
            {
                // The cancelled run committed nothing. Keep the last committed snapshot and let the
                // next loop iteration pick up the remaining work.
                lock (_gate)
                {
                    SignalStateChangedNoLock();
                }
            }
            catch (Exception exception)
            {
                lock (_gate)
                {
                    // The loop then ends unless the dirty revision has passed startDirtyRevision
                    // or a notification cleared _failure. Example: a run starts at dirty 8 and
                    // fails while 9 arrives, so 9 starts a run at once.
                    _failure = exception;
                    _failedRevision = targetRevision;
                    _failedDirtyRevision = startDirtyRevision;
                    CompleteFailedRequestsNoLock(targetRevision, exception);
                    SignalStateChangedNoLock();
                }
            }
            finally
            {
                lock (_gate)
                {
                    // The active fields are cleared only if they still belong to this run.
                    if (ReferenceEquals(_runCancellation, runCancellation))
                    {
                        _runCancellation = null;
                        _activeFirstRevision = 0;
                        _activeTargetRevision = 0;
                        _activeCommitClaimed = false;
                        _activeSuperseded = false;
                        _activeRunCompleted = null;
                    }
                }

                // The source is disposed before the run's completion is signalled. CancelActiveRun
                // tolerates a handle that was taken earlier and is disposed by now.
                runCancellation.Dispose();
                runCompleted.TrySetResult();
            }
        }
    }

    private static Task RunOnSchedulerAsync(
        DedicatedThreadTaskScheduler? scheduler,
        Func<Task> operation)
    {
        // Without a scheduler, the operation runs on the current thread up to its first await.
        // Otherwise it starts on the dedicated thread, and Unwrap returns the operation's own
        // task.
        return scheduler is null
            ? operation()
            : Task.Factory.StartNew(
                operation,
                CancellationToken.None,
                TaskCreationOptions.DenyChildAttach,
                scheduler).Unwrap();
    }

    private static Task<TResult> RunOnSchedulerAsync<TResult>(
        DedicatedThreadTaskScheduler? scheduler,
        Func<Task<TResult>> operation)
    {
        return scheduler is null
            ? operation()
            : Task.Factory.StartNew(
                operation,
                CancellationToken.None,
                TaskCreationOptions.DenyChildAttach,
                scheduler).Unwrap();
    }

    private void CompleteCommittedRequestsNoLock(long targetRevision)
    {
        foreach (OwnedRequest request in _ownedRequests.Values.Where(request =>
            request.Revision <= targetRevision
            && request.State == OwnedRequestState.CommitClaimed).ToList())
        {
            request.State = OwnedRequestState.Completed;
            _ownedRequests.Remove(request.Revision);
            request.Completion.TrySetResult();
        }
    }

    private void CompleteFailedRequestsNoLock(long targetRevision, Exception exception)
    {
        foreach (OwnedRequest request in _ownedRequests.Values.Where(request =>
            request.Revision <= targetRevision
            && request.State is OwnedRequestState.Pending or OwnedRequestState.CommitClaimed).ToList())
        {
            request.State = OwnedRequestState.Completed;
            _ownedRequests.Remove(request.Revision);
            request.Completion.TrySetException(
                new InvalidOperationException("Application-list synchronization failed.", exception));
        }
    }

    private void ReleaseDeferral()
    {
        lock (_gate)
        {
            // An extra release is ignored instead of driving the count below zero.
            if (_deferralCount == 0)
            {
                return;
            }

            _deferralCount--;
            if (_deferralCount == 0)
            {
                // Bumping the revision forces a run after the last deferral ends, which covers
                // changes made during the deferral.
                _dirtyRevision++;
                _failure = null;
                EnsurePumpNoLock();
                SignalStateChangedNoLock();
            }
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        Task? pump;
        CancellationTokenSource? runToCancel;
        List<OwnedRequest> requestsToCancel;
        bool cancelActiveRun;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // After this, NotifySourceDirty does nothing and the other public entry points throw
            // ObjectDisposedException.
            _disposed = true;
            pump = _pumpTask;
            runToCancel = _runCancellation;
            // A run that has claimed its commit is allowed to finish, and its CommitClaimed
            // requests complete with that run's outcome.
            cancelActiveRun = runToCancel is not null && !_activeCommitClaimed;
            if (cancelActiveRun)
            {
                _activeSuperseded = true;
            }

            requestsToCancel = _ownedRequests.Values.Where(request =>
                    request.State != OwnedRequestState.CommitClaimed)
                .ToList();
            foreach (OwnedRequest request in requestsToCancel)
            {
                request.State = OwnedRequestState.Completed;
                _ownedRequests.Remove(request.Revision);
            }

            SignalStateChangedNoLock();
        }

        foreach (OwnedRequest request in requestsToCancel)
        {
            // These tasks end Faulted with an OperationCanceledException rather than Canceled.
            // Awaiting them throws that exception either way.
            request.Completion.TrySetException(new OperationCanceledException(
                "Application-list synchronization was cancelled during shutdown."));
        }

        if (cancelActiveRun)
        {
            CancelActiveRun(runToCancel);
        }

        if (pump is not null)
        {
            // The pump finds no work once disposed and stops after its current iteration, so this
            // waits for any adapter call in progress.
            await pump.ConfigureAwait(false);
        }
    }

    private void SignalStateChangedNoLock()
    {
        // The field is replaced before the old task completes. A woken waiter that reads the field
        // again therefore gets the new, unsignalled task.
        var previous = _stateChanged;
        _stateChanged = CreateSignal();
        previous.TrySetResult();
    }

    private static void CancelActiveRun(CancellationTokenSource? runCancellation)
    {
        try
        {
            runCancellation?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The active run released the cancellation source while the supersession request was
            // still finishing. There is no token left to cancel.
        }
    }

    private static TaskCompletionSource CreateSignal()
    {
        // Asynchronous continuations keep awaiting code from running inline while the lock is
        // held.
        return new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private enum OwnedRequestState
    {
        /// <summary>
        /// The request has not yet been included in a complete coverage target.
        /// </summary>
        Pending,

        /// <summary>
        /// A complete target containing this request is being committed. External cancellation is too late.
        /// </summary>
        CommitClaimed,

        /// <summary>
        /// The request's cancellation token fired before a complete target containing it was claimed.
        /// </summary>
        Cancelling,

        /// <summary>
        /// The request has finished and cannot be completed or cancelled again.
        /// </summary>
        Completed,
    }

    /// <summary>
    /// State starts as Pending, the enum's first member.
    /// </summary>
    private sealed class OwnedRequest(long revision)
    {
        /// <summary>
        /// Gets the synchronizer-owned revision completed by this request.
        /// </summary>
        public long Revision { get; } = revision;

        /// <summary>
        /// Gets or sets this request's explicit state-machine state.
        /// </summary>
        public OwnedRequestState State { get; set; }

        /// <summary>
        /// Gets the completion source for this owned request.
        /// </summary>
        public TaskCompletionSource Completion { get; } = CreateSignal();
    }

    private sealed class DeferralLease(
        AppListSynchronizer<TSnapshot> owner,
        AppMutationReason reason) : IAsyncDisposable
    {
        /// <summary>
        /// Gets the reason for the deferral.
        /// </summary>
        public AppMutationReason Reason { get; } = reason;

        /// <inheritdoc />
        public ValueTask DisposeAsync()
        {
            AppListSynchronizer<TSnapshot>? currentOwner =
                Interlocked.Exchange(ref owner, null);
            currentOwner?.ReleaseDeferral();
            return ValueTask.CompletedTask;
        }
    }
}

/// <summary>
/// Runs queued tasks one at a time, in order, on one background thread. Inline execution is
/// refused, so every task runs on that thread.
/// </summary>
internal sealed class DedicatedThreadTaskScheduler : TaskScheduler, IDisposable
{
    private readonly BlockingCollection<Task> _tasks = [];
    private readonly Thread _thread;

    public DedicatedThreadTaskScheduler(ThreadPriority priority, string name)
    {
        _thread = new Thread(() => Run(priority))
        {
            IsBackground = true,
            Name = name,
        };
        _thread.Start();
    }

    protected override IEnumerable<Task> GetScheduledTasks()
    {
        return _tasks.ToArray();
    }

    protected override void QueueTask(Task task)
    {
        _tasks.Add(task);
    }

    protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
    {
        return false;
    }

    private void Run(ThreadPriority priority)
    {
        // The original priority is restored when the loop ends.
        ThreadPriority originalPriority = _thread.Priority;
        try
        {
            _thread.Priority = priority;
            // The loop ends once CompleteAdding has been called and the queue is empty, so tasks
            // already queued still run.
            foreach (Task task in _tasks.GetConsumingEnumerable())
            {
                _ = TryExecuteTask(task);
            }
        }
        finally
        {
            _thread.Priority = originalPriority;
        }
    }

    public void Dispose()
    {
        // After this, queueing another task throws. Join then waits for every task already queued
        // to finish.
        _tasks.CompleteAdding();
        if (!ReferenceEquals(Thread.CurrentThread, _thread))
        {
            _thread.Join();
            // The collection is disposed only after the thread has left the consuming loop. In the
            // self-dispose case it is left undisposed.
            _tasks.Dispose();
        }
    }
}
