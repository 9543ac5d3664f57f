/*
 * Two events for a presentation reset, resetting and reset completed, both carrying
 * AppsPresentationResetEventArgs.
 */
namespace FENDANIA.App.UI.ViewModels;

public interface IAppsPresentationTransaction
{
    event EventHandler<AppsPresentationResetEventArgs>? PresentationResetting;

    event EventHandler<AppsPresentationResetEventArgs>? PresentationResetCompleted;
}
