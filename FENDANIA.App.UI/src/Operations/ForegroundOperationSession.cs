/*
 * Tracks the lifetime of one foreground operation as a lock-guarded state machine. The constructor
 * creates it in Created, Start moves it to Running, a user request moves it to CancelRequested,
 * and PublishTerminal settles it in Completed, Mixed, Failed or Cancelled and returns a
 * ForegroundOperationResult. Between Start and PublishTerminal the caller reports phases and, for
 * batch definitions, per-item results; ForegroundOperationBatch accumulates these and later turns
 * them into counts and an outcome. User and internal cancellation both cancel the owned source
 * exposed as Token. Every state change happens under _sync, and events are raised only after the
 * lock is released.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using FENDANIA.App.UI.Diagnostics;

namespace FENDANIA.App.UI.Operations;

/// <summary>
/// The exclusive owner of one accepted foreground operation.
/// </summary>
public sealed class ForegroundOperationSession : IDisposable
{
    /// <summary>
    /// Guards _state, _cancellationKind, _currentPhase and _disposed, and every call into _batch.
    /// </summary>
    private readonly object _sync = new();
    private readonly CancellationTokenSource _ownedCancellation;
    /// <summary>
    /// Stays default when the internal token cannot be cancelled, and Dispose still calls Dispose
    /// on it.
    /// </summary>
    private readonly CancellationTokenRegistration _internalCancellationRegistration;
    /// <summary>
    /// Null for non-batch definitions. In that case item recording throws and the terminal counts
    /// are all zero.
    /// </summary>
    private readonly ForegroundOperationBatch? _batch;

    private ForegroundOperationState _state = ForegroundOperationState.Created;
    private ForegroundOperationCancellationKind _cancellationKind = ForegroundOperationCancellationKind.None;
    private ForegroundOperationPhase _currentPhase;
    private bool _disposed;

    internal ForegroundOperationSession(
        ForegroundOperationDefinition definition,
        CancellationToken internalCancellation)
    {
        Definition = definition ?? throw new ArgumentNullException(nameof(definition));
        OperationId = Guid.NewGuid();
        _ownedCancellation = new CancellationTokenSource();
        _batch = definition.IsBatch
            ? new ForegroundOperationBatch(definition.ItemIds)
            : null;
        // If the internal token is already cancelled, Register runs the callback at once on this
        // thread. The session can then leave the constructor already holding an Internal
        // cancellation and a cancelled Token. This is why _ownedCancellation must be assigned
        // before this point.
        if (internalCancellation.CanBeCanceled)
        {
            _internalCancellationRegistration = internalCancellation.Register(
                static state => ((ForegroundOperationSession)state!).RequestInternalCancellation(),
                this);
        }
    }

    public Guid OperationId { get; }

    public ForegroundOperationDefinition Definition { get; }

    public CancellationToken Token => _ownedCancellation.Token;

    public ForegroundOperationState State
    {
        get
        {
            lock (_sync)
            {
                return _state;
            }
        }
    }

    public ForegroundOperationCancellationKind CancellationKind
    {
        get
        {
            lock (_sync)
            {
                return _cancellationKind;
            }
        }
    }

    public ForegroundOperationPhase CurrentPhase
    {
        get
        {
            lock (_sync)
            {
                return _currentPhase;
            }
        }
    }

    public bool IsTerminal
    {
        get
        {
            // Reads State once, so the four-way match sees one consistent value.
            var state = State;
            return state is
                ForegroundOperationState.Completed or
                ForegroundOperationState.Mixed or
                ForegroundOperationState.Failed or
                ForegroundOperationState.Cancelled;
        }
    }

    public bool CanRequestUserCancellation
    {
        get
        {
            lock (_sync)
            {
                // False after any cancellation, including an internal one that leaves the state at
                // Running.
                return _state == ForegroundOperationState.Running &&
                    _cancellationKind == ForegroundOperationCancellationKind.None;
            }
        }
    }

    public event EventHandler? StateChanged;

    public event EventHandler<ForegroundOperationCancellationKind>? CancellationRequested;

    public event EventHandler<ForegroundOperationPhase>? PhaseChanged;

    internal void Start()
    {
        lock (_sync)
        {
            ThrowIfDisposed();
            // Start works only once: a second call, or a call after a user cancellation or a
            // publish, throws.
            if (_state != ForegroundOperationState.Created)
            {
                ThrowInvalidTransition(_state, ForegroundOperationState.Running);
            }

            _state = ForegroundOperationState.Running;
        }

        // Raised outside the lock, so handler code never runs while _sync is held.
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public bool RequestUserCancellation()
    {
        lock (_sync)
        {
            ThrowIfDisposed();
            // Returns false instead of throwing when the operation is not running or a
            // cancellation of either kind is already recorded. Repeated requests are therefore
            // harmless.
            if (_state != ForegroundOperationState.Running ||
                _cancellationKind != ForegroundOperationCancellationKind.None)
            {
                return false;
            }

            _cancellationKind = ForegroundOperationCancellationKind.User;
            _state = ForegroundOperationState.CancelRequested;
        }

        // StateChanged fires before CancellationRequested. The finally cancels Token even if a
        // CancellationRequested handler throws, and that exception still reaches the caller.
        StateChanged?.Invoke(this, EventArgs.Empty);

        try
        {
            CancellationRequested?.Invoke(this, ForegroundOperationCancellationKind.User);
        }
        finally
        {
            _ownedCancellation.Cancel();
        }

        return true;
    }

    /// <summary>
    /// Runs as the internal token's callback, so it returns false instead of throwing on a disposed
    /// or finished session. Unlike the user path, it records only the kind and leaves _state
    /// unchanged. A non-batch operation published as Completed after an internal cancellation
    /// therefore stays Completed.
    /// </summary>
    internal bool RequestInternalCancellation()
    {
        lock (_sync)
        {
            if (_disposed || IsTerminalState(_state) ||
                _cancellationKind != ForegroundOperationCancellationKind.None)
            {
                return false;
            }

            _cancellationKind = ForegroundOperationCancellationKind.Internal;
        }

        StateChanged?.Invoke(this, EventArgs.Empty);

        try
        {
            CancellationRequested?.Invoke(this, ForegroundOperationCancellationKind.Internal);
        }
        finally
        {
            _ownedCancellation.Cancel();
        }

        return true;
    }

    public void ReportPhase(
        string detailedStatus,
        string logMessage,
        LogLevel logLevel = LogLevel.Debug)
    {
        // The phase is built before taking the lock and is stored and raised only if the state
        // check passes.
        var phase = new ForegroundOperationPhase(detailedStatus, logMessage, logLevel);
        lock (_sync)
        {
            ThrowIfDisposed();
            // Phases are still accepted after a user cancellation request, up until
            // PublishTerminal.
            if (_state is not (ForegroundOperationState.Running or ForegroundOperationState.CancelRequested))
            {
                throw new InvalidOperationException(
                    "Phases can only be reported while a foreground operation is active.");
            }

            _currentPhase = phase;
        }

        PhaseChanged?.Invoke(this, phase);
    }

    public void RecordItemCompleted(string itemId)
    {
        RecordItemResult(new ForegroundOperationItemResult(
            itemId,
            ForegroundOperationItemOutcome.Completed));
    }

    public void RecordItemFailed(
        string itemId,
        Exception exception,
        FailureExpectation failureExpectation = FailureExpectation.Infer,
        FailureOccurrence? failureOccurrence = null,
        FailurePackageContext? package = null)
    {
        ArgumentNullException.ThrowIfNull(exception);
        RecordItemResult(new ForegroundOperationItemResult(
            itemId,
            ForegroundOperationItemOutcome.Failed,
            failureOccurrence,
            exception,
            failureExpectation,
            package));
    }

    public void RecordItemCancelled(string itemId)
    {
        RecordItemResult(new ForegroundOperationItemResult(
            itemId,
            ForegroundOperationItemOutcome.Cancelled));
    }

    public void RecordItemNotCompleted(string itemId)
    {
        RecordItemResult(new ForegroundOperationItemResult(
            itemId,
            ForegroundOperationItemOutcome.NotCompleted));
    }

    public void RecordItemResult(ForegroundOperationItemResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        lock (_sync)
        {
            ThrowIfDisposed();
            // Results are accepted in both Running and CancelRequested, so items that finish after
            // a user cancellation are still counted. After a publish or dispose this throws.
            if (_state is not (ForegroundOperationState.Running or ForegroundOperationState.CancelRequested))
            {
                throw new InvalidOperationException(
                    "Item results can only be recorded while a foreground operation is active.");
            }

            if (_batch is null)
            {
                throw new InvalidOperationException(
                    "This foreground operation was not defined as a batch.");
            }

            // Runs under _sync, so concurrent callers record items one at a time.
            _batch.RecordItemResult(result);
        }
    }

    internal ForegroundOperationResult PublishTerminal(ForegroundOperationOutcome outcome)
    {
        ForegroundOperationCancellationKind cancellationKind;
        ForegroundOperationCounts counts;
        IReadOnlyList<ForegroundOperationItemResult> itemResults;

        lock (_sync)
        {
            ThrowIfDisposed();
            if (_state is not (ForegroundOperationState.Running or ForegroundOperationState.CancelRequested))
            {
                // Publishing twice, or before Start, throws. ToState also rejects an undefined
                // outcome value with ArgumentOutOfRangeException.
                ThrowInvalidTransition(_state, ToState(outcome));
            }

            (var resultOutcome, counts, itemResults) = BuildTerminalResult(outcome);
            // For a non-batch operation after a user request, a requested Completed becomes
            // Cancelled. For example, work that returns normally after the user cancelled is
            // reported as Cancelled. Failed and Mixed pass through unchanged.
            if (_batch is null &&
                _state == ForegroundOperationState.CancelRequested &&
                resultOutcome == ForegroundOperationOutcome.Completed)
            {
                resultOutcome = ForegroundOperationOutcome.Cancelled;
            }

            outcome = resultOutcome;
            var terminalState = ToState(outcome);
            _state = terminalState;
            // Captured under the lock so the result matches the state just stored.
            cancellationKind = _cancellationKind;
        }

        // StateChanged fires before the result is returned to the caller.
        StateChanged?.Invoke(this, EventArgs.Empty);
        return new ForegroundOperationResult(
            OperationId,
            outcome,
            cancellationKind,
            counts,
            itemResults);
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // Repeat calls return here. _disposed is set under the lock, so later Start,
            // ReportPhase, RecordItemResult and PublishTerminal calls throw
            // ObjectDisposedException, and the internal callback returns false.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }

        // Disposing the registration first waits for an internal callback already running on
        // another thread, so that callback's Cancel finishes before the source is disposed.
        _internalCancellationRegistration.Dispose();
        _ownedCancellation.Dispose();
    }

    /// <summary>
    /// Checks the same four states as IsTerminal, but on a value the caller has already read under
    /// _sync.
    /// </summary>
    private static bool IsTerminalState(ForegroundOperationState state)
    {
        return state is
            ForegroundOperationState.Completed or
            ForegroundOperationState.Mixed or
            ForegroundOperationState.Failed or
            ForegroundOperationState.Cancelled;
    }

    /// <summary>
    /// A non-batch operation keeps the requested outcome, with zero counts and no items. For a
    /// batch, Completed and Cancelled defer to the outcome the batch derives from its recorded
    /// items, and the batch is told whether Cancelled was requested. Mixed is kept as is, and
    /// Failed is resolved again from the counts.
    /// </summary>
    private (
        ForegroundOperationOutcome Outcome,
        ForegroundOperationCounts Counts,
        IReadOnlyList<ForegroundOperationItemResult> ItemResults) BuildTerminalResult(
        ForegroundOperationOutcome requestedOutcome)
    {
        if (_batch is null)
        {
            return (
                requestedOutcome,
                new ForegroundOperationCounts(0, 0, 0, 0, 0),
                Array.Empty<ForegroundOperationItemResult>());
        }

        var batchResult = _batch.BuildResult(
            requestedOutcome == ForegroundOperationOutcome.Cancelled);
        var outcome = requestedOutcome switch
        {
            ForegroundOperationOutcome.Completed => batchResult.Outcome,
            ForegroundOperationOutcome.Cancelled => batchResult.Outcome,
            ForegroundOperationOutcome.Mixed => ForegroundOperationOutcome.Mixed,
            ForegroundOperationOutcome.Failed => ResolveFailedBatchOutcome(batchResult.Counts),
            _ => throw new ArgumentOutOfRangeException(nameof(requestedOutcome)),
        };

        return (outcome, batchResult.Counts, batchResult.Items);
    }

    private static ForegroundOperationOutcome ResolveFailedBatchOutcome(
        ForegroundOperationCounts counts)
    {
        // Example: Total 4 and Failed 2 with nothing else gives 0 < 2 < 4, so Mixed. Total 3 and
        // Failed 3 gives Failed. Total 2 and Completed 2 still gives Failed, because Completed is
        // not below Total.
        var hasOtherOutcomes = counts.Completed > 0 ||
            counts.Cancelled > 0 ||
            (counts.Failed > 0 && counts.Failed < counts.Total);
        return hasOtherOutcomes && counts.Completed < counts.Total
            ? ForegroundOperationOutcome.Mixed
            : ForegroundOperationOutcome.Failed;
    }

    private static ForegroundOperationState ToState(ForegroundOperationOutcome outcome)
    {
        return outcome switch
        {
            ForegroundOperationOutcome.Completed => ForegroundOperationState.Completed,
            ForegroundOperationOutcome.Mixed => ForegroundOperationState.Mixed,
            ForegroundOperationOutcome.Failed => ForegroundOperationState.Failed,
            ForegroundOperationOutcome.Cancelled => ForegroundOperationState.Cancelled,
            _ => throw new ArgumentOutOfRangeException(nameof(outcome)),
        };
    }

    /// <summary>
    /// Marked DoesNotReturn so nullable analysis treats the code after each call site as
    /// unreachable.
    /// </summary>
    [DoesNotReturn]
    private static void ThrowInvalidTransition(
        ForegroundOperationState from,
        ForegroundOperationState to)
    {
        throw new InvalidOperationException(
            $"Foreground operation cannot transition from {from} to {to}.");
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }
}
