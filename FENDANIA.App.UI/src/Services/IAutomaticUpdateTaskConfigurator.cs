using FENDANIA.PrivilegedOperations;

namespace FENDANIA.App.UI.Services;

/// <summary>
/// Sets up the scheduled daily-update task and, through the owned-task operation, the autostart
/// task.
/// </summary>
public interface IAutomaticUpdateTaskConfigurator
{
    /// <summary>
    /// The synchronous entry point has no default, so every implementation must supply it.
    /// </summary>
    PrivilegedExecutionResult Configure(
        AutomaticUpdateTaskOptions request,
        PrivilegedHostLifetime hostLifetime);

    /// <summary>
    /// Configures the owned autostart and daily-update tasks.
    /// Implementations that can invoke the privileged host must override this operation.
    /// </summary>
    Task<PrivilegedExecutionResult> ConfigureOwnedTasksAsync(
        OwnedTaskConfigurationChoices choices,
        PrivilegedHostLifetime hostLifetime,
        CancellationToken cancellationToken)
        => Task.Run(() => ConfigureOwnedTasks(choices, hostLifetime), cancellationToken);

    /// <summary>
    /// Consolidated owned-task operation. Custom implementations must opt into this
    /// interface member; the scheduled-task entry point is deliberately not defaulted.
    /// </summary>
    PrivilegedExecutionResult ConfigureOwnedTasks(
        OwnedTaskConfigurationChoices choices,
        PrivilegedHostLifetime hostLifetime)
        => throw new NotSupportedException(
            "This task configurator does not support the consolidated owned-task operation.");

    /// <summary>
    /// The default wraps the synchronous Configure on the thread pool. The token only stops the
    /// work if it is cancelled before Configure starts.
    /// </summary>
    Task<PrivilegedExecutionResult> ConfigureAsync(
        AutomaticUpdateTaskOptions request,
        PrivilegedHostLifetime hostLifetime,
        CancellationToken cancellationToken)
        => Task.Run(() => Configure(request, hostLifetime), cancellationToken);
}
