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
            : await _activityGate.EnterAsync(internalCancellation)
                .ConfigureAwait(true);
        using var session = new ForegroundOperationSession(definition, internalCancellation);
        EventHandler<ForegroundOperationCancellationKind> cancellationObserver = (_, cancellationKind) =>
            _presentation.CancellationRequested(session, cancellationKind);
        EventHandler<ForegroundOperationPhase> phaseObserver = (_, phase) => _presentation.PhaseChanged(session, phase);
        session.CancellationRequested += cancellationObserver;
        session.PhaseChanged += phaseObserver;
        Exception? startFailure = null;
        try {
            session.Start();
            _presentation.Started(session);
        }
        catch (Exception exception) {
            startFailure = exception;
            session.RequestInternalCancellation();
        }

        // The callback receives the session even when the body will be skipped, so callers can
        // always see the session for a call that got past the lease.
        sessionStarted?.Invoke(session);

        Exception? failure = startFailure;
        try {
            if (startFailure is null) {
                await body(session, session.Token).ConfigureAwait(true);
            }
        }
        catch (Exception exception) {
            failure = exception;
        }
        finally {
            session.CancellationRequested -= cancellationObserver;
            session.PhaseChanged -= phaseObserver;
        }

        try {
            var outcome = failure is null ? ForegroundOperationOutcome.Completed : ClassifyOutcome(session, failure);
            var result = session.PublishTerminal(outcome);
            await _presentation.TerminalAsync(session, result, failure).ConfigureAwait(true);
            return result;
        }
        finally {
            _presentation.Ended(session);
        }
    }

    private static ForegroundOperationOutcome ClassifyOutcome(
        ForegroundOperationSession session, Exception exception)
    {
        // Only a failure that represents cancellation of the session's token counts as Cancelled;
        // every other failure is Failed.
        return CancellationClassifier.RepresentsCancellation(exception, session.Token)
            ? ForegroundOperationOutcome.Cancelled
            : ForegroundOperationOutcome.Failed;
    }
}
