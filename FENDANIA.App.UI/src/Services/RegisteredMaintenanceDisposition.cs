/*
 * Uses the same names as ForegroundOperationItemOutcome, without Failed.
 */
namespace FENDANIA.App.UI.Services;

public enum RegisteredMaintenanceDisposition
{
    Completed,

    Cancelled,

    NotCompleted
}
