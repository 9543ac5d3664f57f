/*
 * Builds one operation plan from any number of requests, with optional cancellation.
 */
namespace FENDANIA.PrivilegedOperations;

public interface IOperationPlanner
{
    OperationPlan Prepare(
        IEnumerable<OperationPlanRequest> requests,
        CancellationToken cancellationToken = default);
}
