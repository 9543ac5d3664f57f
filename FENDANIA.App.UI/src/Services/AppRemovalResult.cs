/*
 * Three outcomes of removing an app: completed, failed or unverified, or cancelled.
 */
namespace FENDANIA.App.UI.Services;

public enum AppRemovalResult
{
    Completed,

    FailedOrUnverified,

    Cancelled
}
