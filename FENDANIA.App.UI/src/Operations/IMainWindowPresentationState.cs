/*
 * Exposes one flag that tells whether the main window is visible to the user.
 */
namespace FENDANIA.App.UI.Operations;

public interface IMainWindowPresentationState
{
    bool IsVisibleToUser { get; }
}
