/*
 * Schedules an action to run after a delay and returns a disposable handle for it.
 */
namespace FENDANIA.App.UI.Presentation;

public interface IStatusPresentationScheduler
{
    IDisposable Schedule(TimeSpan delay, Action action);
}
