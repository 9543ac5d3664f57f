/*
 * Shows the outcome of one automatic update run.
 */
namespace FENDANIA.App.UI.Services;

public interface IAutomaticUpdateRunPresenter
{
    void PresentAutomaticUpdateRun(AutomaticUpdateRunOutcome outcome);
}
