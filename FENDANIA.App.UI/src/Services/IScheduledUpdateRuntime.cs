/*
 * Runs a scheduled update for a selection and returns its result.
 */
namespace FENDANIA.App.UI.Services;

public interface IScheduledUpdateRuntime : IDisposable
{
    Task<ScheduledUpdateResult> RunAsync(
        ScheduledUpdateSelection selection,
        CancellationToken cancellationToken);
}
