/*
 * Lists the four overall results that a whole foreground operation can report.
 */
namespace FENDANIA.App.UI.Operations;

public enum ForegroundOperationOutcome {
    Completed,
    Mixed,
    Failed,
    Cancelled
}
