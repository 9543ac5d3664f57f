/*
 * Asynchronously prepares a privileged operation from the chosen owned-task configuration
 * settings, with cancellation.
 */
namespace FENDANIA.PrivilegedOperations;

public interface IPrivilegedOwnedTaskConfigurationExecutor
{
    ValueTask<PrivilegedOperationPreparation> PrepareAsync(
        OwnedTaskConfigurationChoices choices,
        CancellationToken cancellationToken);
}
