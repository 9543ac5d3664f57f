/*
 * Declares an asynchronous contract for sending one telemetry batch, accepting a cancellation
 * token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Syncfusion.Telemetry
{
    internal interface ITelemetrySender
    {
        Task SendAsync(TelemetryBatch batch, CancellationToken cancellationToken);
    }
}
