/*
 * Decides whether a scheduled update selection is allowed to run.
 */
namespace FENDANIA.App.UI.Services;

public interface IScheduledAutomaticUpdateAdmission
{
    bool Allows(ScheduledUpdateSelection selection);
}
