namespace Syncfusion.Telemetry
{
    /// <summary>
    /// One batch of queued telemetry items handed to an <see cref="ITelemetrySender"/>. No sender is
    /// part of this library, so nothing fills it yet.
    /// </summary>
    internal sealed class TelemetryBatch
    {
    }
}
