using System.Threading;
using System.Threading.Tasks;

namespace FENDANIA.App.UI.Diagnostics;

/// <summary>
/// Drives consent wiring, durable deletion queuing, queue delivery, and delivery retry.
/// </summary>
public interface IDiagnosticLifecycleService
{
    Task StartAsync(CancellationToken ct);
    Task WhenDeletionRequestRecordedAsync(CancellationToken ct);
}
