/*
 * Lifecycle states of a foreground operation, whose last four members match
 * ForegroundOperationOutcome by name.
 */
namespace FENDANIA.App.UI.Operations;

public enum ForegroundOperationState {
    Created,
    Running,
    CancelRequested,
    Completed,
    Mixed,
    Failed,
    Cancelled
}
