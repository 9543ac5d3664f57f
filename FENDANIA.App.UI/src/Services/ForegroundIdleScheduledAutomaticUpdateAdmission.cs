namespace FENDANIA.App.UI.Services;

/// <summary>
/// Admits a scheduled automatic-update run only while no foreground operation holds the client,
/// so a run never starts under the user's own work.
/// </summary>
public sealed class ForegroundIdleScheduledAutomaticUpdateAdmission(IForegroundActivityGate activity)
    : IScheduledAutomaticUpdateAdmission
{
    private readonly IForegroundActivityGate _activity =
        activity ?? throw new ArgumentNullException(nameof(activity));

    public bool Allows(ScheduledUpdateSelection selection) =>
        ScheduledUpdateSelectionContract.IsValid(selection) && _activity.IsIdle;
}
