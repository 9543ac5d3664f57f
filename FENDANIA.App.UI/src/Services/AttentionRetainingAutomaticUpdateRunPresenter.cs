/*
 * Wraps another presenter: it asks for the client to stay open when a run needs the user's
 * attention, then passes the outcome to the wrapped presenter unchanged.
 */
namespace FENDANIA.App.UI.Services;

public sealed class AttentionRetainingAutomaticUpdateRunPresenter(
    IAutomaticUpdateRunPresenter inner,
    Action keepClientOpen,
    Func<bool> notifyAfterApplyingEnabled) : IAutomaticUpdateRunPresenter
{
    public void PresentAutomaticUpdateRun(AutomaticUpdateRunOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        // New failures are enough on their own. Updated items count only while the notify setting
        // is on, and that setting is read on each call.
        if (outcome.NewFailures.Count > 0
            || (notifyAfterApplyingEnabled()
                && outcome.Items.Any(item => item.Outcome == AutomaticUpdateRunItemOutcome.Updated)))
        {
            keepClientOpen();
        }

        inner.PresentAutomaticUpdateRun(outcome);
    }
}
