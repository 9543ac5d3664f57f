/*
 * Loads and saves the release notes presentation state as a single value.
 */
namespace FENDANIA.App.UI.ReleaseNotes;

public interface IReleaseNotesPresentationMarkerStore
{
    ReleaseNotesPresentationState Load();

    void Save(ReleaseNotesPresentationState state);
}
