/*
 * A single cancellable operation that processes pending analytics deletions.
 */
using System.Threading;
using System.Threading.Tasks;

namespace FENDANIA.App.UI.Analytics;

public interface IAnalyticsDeletionService
{
    Task ProcessPendingAsync(CancellationToken cancellationToken);
}
