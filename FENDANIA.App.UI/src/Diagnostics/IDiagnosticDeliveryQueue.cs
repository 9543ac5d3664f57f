/*
 * Async-disposable queue: non-blocking TryEnqueue of diagnostic report requests plus an awaitable
 * drain.
 */
using System.Threading;
using System.Threading.Tasks;
using FENDANIA.Models.Shared.V1.Diagnostics;

namespace FENDANIA.App.UI.Diagnostics;

public interface IDiagnosticDeliveryQueue : System.IAsyncDisposable
{
    bool TryEnqueue(DiagnosticReportRequest report);
    Task DrainAsync(CancellationToken ct);
}
