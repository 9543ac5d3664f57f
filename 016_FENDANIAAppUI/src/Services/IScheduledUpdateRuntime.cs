namespace FENDANIA.App.UI.Services;

public interface IScheduledUpdateRuntime
{
    Task<ScheduledUpdateResult> RunAsync(
        ScheduledUpdateSelection selection,
        CancellationToken cancellationToken);
}
