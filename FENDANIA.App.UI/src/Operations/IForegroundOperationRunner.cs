/*
 * Runs an operation body under a definition and returns its result. The optional sessionStarted
 * callback receives the session, and the caller supplies internalCancellation as its own token.
 */
namespace FENDANIA.App.UI.Operations;

public interface IForegroundOperationRunner
{
    Task<ForegroundOperationResult> RunAsync(
        ForegroundOperationDefinition definition,
        Func<ForegroundOperationSession, CancellationToken, Task> body,
        Action<ForegroundOperationSession>? sessionStarted = null,
        CancellationToken internalCancellation = default);
}
