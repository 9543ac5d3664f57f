/*
 * Runs settings changes one at a time. Each request gets a revision number and waits on a
 * completion task chained to the request before it. A change function builds a new snapshot from
 * the committed one. The snapshot is then validated and persisted through the supplied delegate,
 * and once it is stored, the named effects run through a dispatcher. The committed snapshot,
 * status, queue tail and pending retry are guarded by one lock, and each status change is raised
 * through StatusChanged. Storage failures and failed or cancelled effects record a retry entry for
 * RetryAsync: storage retries rerun the whole commit against the latest snapshot, while effect
 * retries reapply only the outstanding effects.
 */
using System.ComponentModel.DataAnnotations;

namespace FENDANIA.App.UI.Settings;

public sealed class SettingsCommitCoordinator<TSnapshot>
{
    /// <summary>
    /// Awaited once for each commit whose snapshot changed and passed validation; any exception
    /// other than cancellation marks storage as failed.
    /// </summary>
    private readonly Func<TSnapshot, CancellationToken, ValueTask> _persistAsync;
    private readonly SettingsEffectDispatcher<TSnapshot> _effectDispatcher;
    /// <summary>
    /// Held only for short reads and writes, never across an await or while StatusChanged handlers
    /// run.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Incremented atomically per enqueued request, starting from 0, so the first CommitAsync gets
    /// revision 1. A RetryAsync called afterwards gets 2, because retries consume revisions too.
    /// </summary>
    private long _requestedRevision;
    /// <summary>
    /// Completion task of the most recently enqueued request; the next request waits on it. It
    /// starts completed, so the first request does not wait.
    /// </summary>
    private Task _queueTail = Task.CompletedTask;
    /// <summary>
    /// Last snapshot that persisted successfully; it is replaced only after the persist delegate
    /// returns without throwing.
    /// </summary>
    private TSnapshot _committedSnapshot;
    private SettingsCommitStatus _status = SettingsCommitStatus.Initial;
    /// <summary>
    /// Holds at most one pending retry. A newer failure overwrites it, and it is cleared when taken
    /// or when a commit ends with nothing outstanding.
    /// </summary>
    private RetryWork? _retryWork;

    public SettingsCommitCoordinator(
        TSnapshot initialSnapshot,
        Func<TSnapshot, CancellationToken, ValueTask> persistAsync,
        IEnumerable<ISettingsEffect<TSnapshot>>? effects = null)
    {
        ArgumentNullException.ThrowIfNull(initialSnapshot);
        ArgumentNullException.ThrowIfNull(persistAsync);

        _committedSnapshot = initialSnapshot;
        _persistAsync = persistAsync;
        // A null effects argument gives the dispatcher an empty collection.
        _effectDispatcher = new SettingsEffectDispatcher<TSnapshot>(effects ?? []);
    }

    /// <summary>
    /// Raised after the new status is stored and outside the lock, so handlers can read Status or
    /// CommittedSnapshot.
    /// </summary>
    public event EventHandler<SettingsCommitStatus>? StatusChanged;

    public TSnapshot CommittedSnapshot
    {
        get
        {
            lock (_sync)
            {
                return _committedSnapshot;
            }
        }
    }

    public SettingsCommitStatus Status
    {
        get
        {
            lock (_sync)
            {
                return _status;
            }
        }
    }

    /// <summary>
    /// The change function receives the committed snapshot as it is when this queued request starts
    /// running, not as it was when CommitAsync was called.
    /// </summary>
    public Task<SettingsCommitResult<TSnapshot>> CommitAsync(
        Func<TSnapshot, TSnapshot> change,
        Func<TSnapshot, SettingsValidationResult>? validate = null,
        IReadOnlyCollection<SettingsEffectId>? effects = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(change);

        // Packaged as a record so a storage failure can keep it, letting a retry rerun the same
        // change and validator.
        var work = new CommitWork(change, validate, effects ?? []);
        return EnqueueAsync((revision, ct) => CommitCoreAsync(revision, work, ct),
            cancellationToken);
    }

    /// <summary>
    /// A retry takes its own revision and queue slot, so it runs after every request enqueued
    /// before it.
    /// </summary>
    public Task<SettingsCommitResult<TSnapshot>> RetryAsync(
        CancellationToken cancellationToken = default)
        => EnqueueAsync(RetryCoreAsync, cancellationToken);

    /// <summary>
    /// Only requests enqueued before this call are awaited. Cancelling the token stops the wait,
    /// not the queued work.
    /// </summary>
    public Task WhenIdleAsync(CancellationToken cancellationToken = default)
    {
        Task tail;
        lock (_sync)
        {
            tail = _queueTail;
        }

        return tail.WaitAsync(cancellationToken);
    }

    private Task<SettingsCommitResult<TSnapshot>> EnqueueAsync(
        Func<long, CancellationToken, Task<SettingsCommitResult<TSnapshot>>> execute,
        CancellationToken cancellationToken)
    {
        // Continuations run asynchronously, so completing this source in the finally does not run
        // the next queued request inline on this thread.
        TaskCompletionSource completion = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var revision = Interlocked.Increment(ref _requestedRevision);
        Task predecessor;

        lock (_sync)
        {
            // Swapping the tail under the lock makes each request's predecessor exactly the
            // previous request's completion, forming a single chain.
            predecessor = _queueTail;
            _queueTail = completion.Task;
        }

        return ExecuteQueuedAsync(predecessor, completion, revision, execute,
            cancellationToken);
    }

    private static async Task<SettingsCommitResult<TSnapshot>> ExecuteQueuedAsync(
        Task predecessor,
        TaskCompletionSource completion,
        long revision,
        Func<long, CancellationToken, Task<SettingsCommitResult<TSnapshot>>> execute,
        CancellationToken cancellationToken)
    {
        try
        {
            // The predecessor comes from a completion source that is only ever completed with
            // TrySetResult, so awaiting it does not throw.
            await predecessor.ConfigureAwait(false);
            // If cancellation is requested before this request's turn, execute is skipped and the
            // returned task ends cancelled.
            cancellationToken.ThrowIfCancellationRequested();
            return await execute(revision, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Released whether execute returns, throws or is cancelled, so later requests are not
            // left waiting.
            completion.TrySetResult();
        }
    }

    private async Task<SettingsCommitResult<TSnapshot>> CommitCoreAsync(
        long revision,
        CommitWork work,
        CancellationToken cancellationToken)
    {
        // The queue runs one request at a time, so no other commit can replace the snapshot
        // between this read and the write after persisting.
        var previous = CommittedSnapshot;
        var current = work.Change(previous) ?? throw new InvalidOperationException(
            "The settings change returned a null snapshot.");

        // Uses object.Equals, so for a type without overridden equality only returning the same
        // instance counts as unchanged. In that case nothing is validated, persisted or
        // dispatched, and any pending retry stays.
        if (Equals(previous, current))
        {
            var unchanged = Status with { RequestedRevision = revision };
            SetStatus(unchanged);
            return new SettingsCommitResult<TSnapshot>(
                SettingsCommitOutcome.NoChanges, previous, unchanged);
        }

        SettingsValidationResult validation;
        try
        {
            // A missing validator counts as valid.
            validation = work.Validate?.Invoke(current) ?? SettingsValidationResult.Valid;
        }
        catch (ValidationException ex)
        {
            // A ValidationException becomes an ordinary invalid result carrying its message.
            validation = SettingsValidationResult.Invalid(ex.Message);
        }
        catch (Exception ex)
        {
            // Any other validator exception is reported as a storage failure of product-invariant
            // origin and kept as a storage retry, so RetryAsync reruns both the change and the
            // validator.
            var failed = new SettingsCommitStatus(
                revision,
                Status.CommittedRevision,
                SettingsValidationState.NotValidated,
                SettingsSaveState.Failed,
                SettingsEffectState.NotRequired,
                "Settings validation failed.",
                StorageError: ex,
                StorageFailureOrigin: SettingsFailureOrigin.ProductInvariant);

            lock (_sync)
            {
                _retryWork = RetryWork.ForStorage(work);
            }

            SetStatus(failed);
            return new SettingsCommitResult<TSnapshot>(
                SettingsCommitOutcome.StorageFailed, previous, failed);
        }

        if (!validation.IsValid)
        {
            // An invalid snapshot saves nothing and records no retry; save state returns to idle.
            var invalid = new SettingsCommitStatus(
                revision,
                Status.CommittedRevision,
                SettingsValidationState.Invalid,
                SettingsSaveState.Idle,
                SettingsEffectState.NotRequired,
                validation.Message ?? "Settings are invalid.");
            SetStatus(invalid);
            return new SettingsCommitResult<TSnapshot>(
                SettingsCommitOutcome.ValidationFailed, previous, invalid);
        }

        // Duplicate effect ids are removed, so [A, B, A] becomes [A, B] and each effect is applied
        // once.
        var requestedEffects = work.Effects.Distinct().ToArray();
        // This copy keeps CommittedRevision from the earlier status while clearing messages and
        // errors left by earlier attempts.
        var saving = Status with
        {
            RequestedRevision = revision,
            Validation = SettingsValidationState.Valid,
            Save = SettingsSaveState.Saving,
            Effects = requestedEffects.Length == 0
                ? SettingsEffectState.NotRequired
                : SettingsEffectState.Applying,
            ValidationMessage = null,
            StorageError = null,
            EffectFailures = null
        };
        SetStatus(saving);

        try
        {
            await _persistAsync(current, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the snapshot is not replaced and no retry is recorded; the status
            // returns to idle under this request's revision.
            var cancelled = saving with
            {
                Save = SettingsSaveState.Idle,
                Effects = SettingsEffectState.NotRequired
            };
            SetStatus(cancelled);
            return new SettingsCommitResult<TSnapshot>(
                SettingsCommitOutcome.Cancelled, previous, cancelled);
        }
        catch (Exception ex)
        {
            var origin = GetStorageFailureOrigin(ex);
            var failed = saving with
            {
                Save = SettingsSaveState.Failed,
                Effects = SettingsEffectState.NotRequired,
                StorageError = ex,
                StorageFailureOrigin = origin
            };
            // Keeping the original work means a retry reapplies the change to whatever snapshot is
            // committed by then.
            lock (_sync)
            {
                _retryWork = RetryWork.ForStorage(work);
            }

            SetStatus(failed);
            return new SettingsCommitResult<TSnapshot>(
                SettingsCommitOutcome.StorageFailed, previous, failed);
        }

        // The snapshot is committed before effects run, so later effect failures leave storage as
        // it is.
        lock (_sync)
        {
            _committedSnapshot = current;
        }

        // Example: persisting revision 3 sets CommittedRevision to 3, which a later effect retry
        // compares against.
        var storageComplete = saving with
        {
            RequestedRevision = revision,
            CommittedRevision = revision,
            Save = SettingsSaveState.Saved,
            Effects = requestedEffects.Length == 0
                ? SettingsEffectState.NotRequired
                : SettingsEffectState.Applying
        };
        SetStatus(storageComplete);

        if (requestedEffects.Length == 0)
        {
            // No effects were requested, so nothing is outstanding and any earlier retry entry is
            // dropped.
            lock (_sync)
            {
                _retryWork = null;
            }

            return new SettingsCommitResult<TSnapshot>(
                SettingsCommitOutcome.Saved, current, storageComplete);
        }

        SettingsEffectDispatchResult dispatch;
        try
        {
            dispatch = await _effectDispatcher.ApplyAsync(
                requestedEffects, previous, current, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // When the dispatcher throws cancellation, it is not known which effects ran, so all
            // requested effects are kept for retry.
            var effectsCancelled = storageComplete with
            {
                Effects = SettingsEffectState.Cancelled
            };
            lock (_sync)
            {
                _retryWork = RetryWork.ForEffects(
                    revision, previous, current, requestedEffects);
            }

            SetStatus(effectsCancelled);
            return new SettingsCommitResult<TSnapshot>(
                SettingsCommitOutcome.EffectsCancelled, current, effectsCancelled, requestedEffects);
        }

        // If failures and cancellations are both reported, this branch is taken and the retry
        // entry holds only the failed effect ids.
        if (dispatch.Failures.Count > 0)
        {
            var effectsFailed = storageComplete with
            {
                Effects = SettingsEffectState.Failed,
                EffectFailures = dispatch.Failures
            };
            lock (_sync)
            {
                _retryWork = RetryWork.ForEffects(
                    revision, previous, current,
                    dispatch.Failures.Select(x => x.Effect).ToArray());
            }

            SetStatus(effectsFailed);
            return new SettingsCommitResult<TSnapshot>(
                SettingsCommitOutcome.EffectsFailed, current, effectsFailed, requestedEffects);
        }

        if (dispatch.CancelledEffects.Count > 0)
        {
            var effectsCancelled = storageComplete with
            {
                Effects = SettingsEffectState.Cancelled
            };
            lock (_sync)
            {
                _retryWork = RetryWork.ForEffects(
                    revision, previous, current, dispatch.CancelledEffects);
            }

            SetStatus(effectsCancelled);
            return new SettingsCommitResult<TSnapshot>(
                SettingsCommitOutcome.EffectsCancelled, current, effectsCancelled, requestedEffects);
        }

        var completed = storageComplete with { Effects = SettingsEffectState.Applied };
        lock (_sync)
        {
            _retryWork = null;
        }

        SetStatus(completed);
        return new SettingsCommitResult<TSnapshot>(
            SettingsCommitOutcome.Saved, current, completed, requestedEffects);
    }

    /// <summary>
    /// The entry is taken and cleared under the lock, so each one is consumed once; a new entry is
    /// recorded only if the retried work fails again.
    /// </summary>
    private async Task<SettingsCommitResult<TSnapshot>> RetryCoreAsync(
        long revision,
        CancellationToken cancellationToken)
    {
        RetryWork? retry;
        lock (_sync)
        {
            retry = _retryWork;
            _retryWork = null;
        }

        if (retry is null)
        {
            var unavailable = Status with { RequestedRevision = revision };
            SetStatus(unavailable);
            return new SettingsCommitResult<TSnapshot>(
                SettingsCommitOutcome.RetryUnavailable, CommittedSnapshot, unavailable);
        }

        if (retry.Commit is not null)
        {
            // A storage retry goes through the full commit path under the new revision.
            return await CommitCoreAsync(revision, retry.Commit, cancellationToken)
                .ConfigureAwait(false);
        }

        // An effect retry needs the committed revision to be unchanged. Example: effects failed at
        // revision 3, then revision 5 was saved; 5 differs from 3, so the result is
        // RetryUnavailable and the entry stays cleared.
        if (Status.CommittedRevision != retry.CommittedRevision)
        {
            var unavailable = Status with { RequestedRevision = revision };
            SetStatus(unavailable);
            return new SettingsCommitResult<TSnapshot>(
                SettingsCommitOutcome.RetryUnavailable, CommittedSnapshot, unavailable);
        }

        var applying = Status with
        {
            RequestedRevision = revision,
            Effects = SettingsEffectState.Applying,
            EffectFailures = null
        };
        SetStatus(applying);

        // Effects run against the previous and current snapshots of the original commit, not
        // against any newer state.
        var dispatch = await _effectDispatcher.ApplyAsync(
            retry.Effects, retry.Previous, retry.Current, cancellationToken)
            .ConfigureAwait(false);

        if (dispatch.Failures.Count > 0)
        {
            var failed = applying with
            {
                Effects = SettingsEffectState.Failed,
                EffectFailures = dispatch.Failures
            };
            lock (_sync)
            {
                // Keeps the original committed revision so that a further retry still passes the
                // revision check.
                _retryWork = RetryWork.ForEffects(
                    retry.CommittedRevision, retry.Previous, retry.Current,
                    dispatch.Failures.Select(x => x.Effect).ToArray());
            }

            SetStatus(failed);
            return new SettingsCommitResult<TSnapshot>(
                SettingsCommitOutcome.EffectsFailed, CommittedSnapshot, failed, retry.Effects);
        }

        if (dispatch.CancelledEffects.Count > 0)
        {
            var cancelled = applying with { Effects = SettingsEffectState.Cancelled };
            lock (_sync)
            {
                _retryWork = RetryWork.ForEffects(
                    retry.CommittedRevision, retry.Previous, retry.Current,
                    dispatch.CancelledEffects);
            }

            SetStatus(cancelled);
            return new SettingsCommitResult<TSnapshot>(
                SettingsCommitOutcome.EffectsCancelled, CommittedSnapshot, cancelled, retry.Effects);
        }

        // The retry entry was cleared when taken, so success leaves nothing pending.
        var completed = applying with { Effects = SettingsEffectState.Applied };
        SetStatus(completed);
        return new SettingsCommitResult<TSnapshot>(
            SettingsCommitOutcome.Saved, CommittedSnapshot, completed, retry.Effects);
    }

    /// <summary>
    /// The status is stored under the lock and the event is raised after release; handlers run
    /// synchronously before the commit step continues.
    /// </summary>
    private void SetStatus(SettingsCommitStatus status)
    {
        lock (_sync)
        {
            _status = status;
        }

        StatusChanged?.Invoke(this, status);
    }

    private static SettingsFailureOrigin GetStorageFailureOrigin(Exception error)
        => SettingsFailureOriginClassifier.Classify(error);

    private sealed record CommitWork(
        Func<TSnapshot, TSnapshot> Change,
        Func<TSnapshot, SettingsValidationResult>? Validate,
        IReadOnlyCollection<SettingsEffectId> Effects);

    /// <summary>
    /// When Commit is set, the entry is a storage retry and only Commit is read, because
    /// RetryCoreAsync branches on it before touching the other fields. ForStorage leaves those
    /// fields at revision 0 and default values.
    /// </summary>
    private sealed record RetryWork(
        CommitWork? Commit,
        long CommittedRevision,
        TSnapshot Previous,
        TSnapshot Current,
        IReadOnlyCollection<SettingsEffectId> Effects)
    {
        public static RetryWork ForStorage(CommitWork commit)
            => new(commit, 0, default!, default!, null!);

        /// <summary>
        /// The revision recorded here must still match the committed revision when the retry runs.
        /// </summary>
        public static RetryWork ForEffects(
            long committedRevision,
            TSnapshot previous,
            TSnapshot current,
            IReadOnlyCollection<SettingsEffectId> effects)
            => new(null, committedRevision, previous, current, effects);
    }
}
