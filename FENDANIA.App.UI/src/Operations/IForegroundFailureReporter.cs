/*
 * A single async hook that receives the FailureContext of a foreground failure.
 */
using FENDANIA.App.UI.Diagnostics;

namespace FENDANIA.App.UI.Operations;

public interface IForegroundFailureReporter
{
    ValueTask ReportAsync(FailureContext failure);
}
