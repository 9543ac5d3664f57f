/*
 * Lists the four results a single item inside a foreground operation can end with.
 */
namespace FENDANIA.App.UI.Operations;

public enum ForegroundOperationItemOutcome {
    Completed,
    Failed,
    Cancelled,
    NotCompleted
}
