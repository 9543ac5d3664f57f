using MaterialDesignThemes.Wpf;

namespace FENDANIA.App.UI.ReleaseNotes;

/// <summary>Shows the release notes in the main window's dialog root until the user closes them.</summary>
public sealed class MaterialDesignReleaseNotesPresenter : IReleaseNotesPresenter
{
    public async ValueTask PresentAsync(ReleaseNotesDialogViewModel viewModel, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await DialogHost.Show(viewModel, "DialogRoot");
    }
}
