/*
 * Presents release notes when eligible and reports with a bool, taking a window-readiness check as
 * a callback; a separate call saves a baseline on a graceful exit.
 */
namespace FENDANIA.App.UI.ReleaseNotes;

public interface IReleaseNotesPresentationCoordinator
{
    ValueTask<bool> PresentIfEligibleAsync(Func<bool> isWindowReady, CancellationToken cancellationToken = default);

    void PersistBaselineOnGracefulExit();
}
