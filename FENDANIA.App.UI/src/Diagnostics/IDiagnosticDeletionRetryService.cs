/*
 * Async-disposable contract to start, request deletion of all reports, and drain outstanding work.
 */
using System.Threading;
using System.Threading.Tasks;

namespace FENDANIA.App.UI.Diagnostics;

public interface IDiagnosticDeletionRetryService : System.IAsyncDisposable
{
    Task StartAsync(CancellationToken ct);
    Task RequestDeletionOfAllReportsAsync(CancellationToken ct);
    Task DrainAsync(CancellationToken ct);
}
