using FENDANIA.App.UI.Diagnostics;
using FENDANIA.App.UI.Services;

namespace FENDANIA.App.UI.Operations;

/// <summary>
/// Single bounded foreground-operation coordinator. Every accepted body owns
/// its lease, presentation, observer detachment, and cancellation-source
/// disposal; service code never releases an operation itself.
/// </summary>
public sealed class ForegroundOperationRunner : IForegroundOperationRunner
{
    private readonly IOperationPresentationCoordinator _presentation;
    private IForegroundActivityGate? _activityGate;

    /// <summary>
    /// Creates a runner with an optional activity gate that leases each operation.
    /// </summary>
    public ForegroundOperationRunner(
        IOperationPresentationCoordinator presentation,
        IForegroundActivityGate? activityGate = null)
    {
        _activityGate = activityGate;
        _presentation = presentation
            ?? throw new ArgumentNullException(nameof(presentation));
    }

    /// <summary>
    /// A failed body is returned as a failed operation unless it proves the
    /// accepted operation was cancelled. Support of the cancellation token does
    /// not imply that every operation can be interrupted without partial effect.
    /// </summary>
    public async Task<ForegroundOperationResult> RunAsync(
        ForegroundOperationDefinition definition,
        Func<ForegroundOperationSession, CancellationToken, Task> body,
        Action<ForegroundOperationSession>? sessionStarted = null,
        CancellationToken internalCancellation = default)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(body);

        // The lease is held until the method returns, covering presentation of the final outcome;
        // cancellation while waiting for it throws before any session exists.
        using var leaseScope = _activityGate is null
            ? null
            : await _activityGate.AcquireAsync(definition.Descriptor, internalCancellation)
                .ConfigureAwait(true);
        var session = ForegroundOperationSession.Begin(Guid.NewGuid(), definition, internalCancellation);
        EventHandler<ForegroundOperationCancellationKind> cancellationObserver = delegate { };
        EventHandler<ForegroundOperationPhase> phaseObserver = delegate { };
        var observersAttached = false;
        Exception? observerFailure = null;
        try {
            // Initial state is pushed before observers attach so the screen starts from no
            // cancellation and the session's first phase.
            _presentation.CancellationRequested(session, ForegroundOperationCancellationKind.None);
            _presentation.PhaseChanged(session, session.Phase);
            cancellationObserver = (_, cancellationKind) =>
                _presentation.CancellationRequested(session, cancellationKind);
            phaseObserver = (_, phase) => _presentation.PhaseChanged(session, phase);
            session.CancellationRequested += cancellationObserver;
            session.PhaseChanged += phaseObserver;
            observersAttached = true;
        }
        catch (Exception exception) {
            observerFailure = exception;
            session.RequestInternalCancellation();
        }

        // The callback receives the session even when the body will be skipped, so callers can
        // always see the session for a call that got past the lease.
        sessionStarted?.Invoke(session);

        Exception? failure = observerFailure;
        try {
            if (observerFailure is null) {
                await body(session, session.Token).ConfigureAwait(true);
            }
        }
        catch (Exception exception) {
            failure = exception;
        }
        finally {
            if (observersAttached) {
                session.CancellationRequested -= cancellationObserver;
                session.PhaseChanged -= phaseObserver;
            }
            session.FinishBody();
        }

        var outcome = failure is null ? ForegroundOperationOutcome.Completed : ClassifyOutcome(session, failure);
        _presentation.OperationFinished(session, outcome);
        return new ForegroundOperationResult(outcome, session.Phase, session.Descriptor, failure);
    }

    private static ForegroundOperationOutcome ClassifyOutcome(
        ForegroundOperationSession session, Exception exception)
    {
        // Any cancellation kind other than User, including none, is attributed to internal
        // supervision.
        var origin = session.CancellationKind == ForegroundOperationCancellationKind.User
            ? CancellationOrigin.User
            : CancellationOrigin.InternalSupervision;
        // Cancellation is passed as requested even when none was, letting the classifier decide
        // from the exception and token whether this was a cancellation.
        var decision = FailureClassifier.Classify(
            exception,
            origin,
            cancellationRequested: true,
            dynamicExpectation: FailureExpectation.Infer,
            cancellationToken: session.Token);
        // Only user-cancelled and interrupted-cleanup classifications count as Cancelled; every
        // other failure, including one raised after a cancel request, is Failed.
        return decision.Classification is FailureClassification.UserCanceled
            or FailureClassification.CleanupInterrupted
            ? ForegroundOperationOutcome.Cancelled
            : ForegroundOperationOutcome.Failed;
    }
}
