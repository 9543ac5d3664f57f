/*
 * Receives lifecycle notifications for a foreground session: start, cancellation requests with
 * their kind, phase changes, a terminal step with the result and any exception, and end.
 */
namespace FENDANIA.App.UI.Operations;

public interface IOperationPresentationCoordinator
{
    void Started(ForegroundOperationSession session);

    void CancellationRequested(ForegroundOperationSession session, ForegroundOperationCancellationKind cancellationKind);

    void PhaseChanged(ForegroundOperationSession session, ForegroundOperationPhase phase);

    /// <summary>
    /// The only awaitable member, so the caller can wait for terminal presentation; exception is
    /// nullable and may be absent.
    /// </summary>
    ValueTask TerminalAsync(
        ForegroundOperationSession session,
        ForegroundOperationResult result,
        Exception? exception);

    void Ended(ForegroundOperationSession session);
}
