/*
 * A prepared privileged operation. Execute it to get a result, then dispose it asynchronously.
 */
namespace FENDANIA.PrivilegedOperations;

public interface IPreparedPrivilegedOperation : IAsyncDisposable
{
    Task<PrivilegedExecutionResult> ExecuteAsync(CancellationToken cancellationToken);
}
