using System.Threading.Channels;

namespace FENDANIA.App.UI.Diagnostics;

/// <summary>Schema-free reason for failure to submit a prepared diagnostic envelope.</summary>
internal enum DiagnosticDeliveryFailureReason
{
    /// <summary>
    /// Values start at 1, so a default zero never stands for a real reason.
    /// </summary>
    Transport = 1,
    RejectedResponse = 2,
    DurableState = 3,
}

/// <summary>Coalesces operational delivery repair work without storing report contents.</summary>
internal interface IDiagnosticOperationalHealth
{
    void RecordDeliveryFailure(DiagnosticDeliveryFailureReason reason);
    void ObserveDeletionBacklog(int currentCount);
}
