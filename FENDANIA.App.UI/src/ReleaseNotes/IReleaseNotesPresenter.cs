/*
 * Shows the release notes dialog for a concrete view model; the call is awaitable and cancellable.
 */
namespace FENDANIA.App.UI.ReleaseNotes;

public interface IReleaseNotesPresenter
{
    ValueTask PresentAsync(
        ReleaseNotesDialogViewModel viewModel,
        CancellationToken cancellationToken);
}
