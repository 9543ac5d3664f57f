/*
 * Result of reading a presentation marker: missing, valid or malformed.
 */
namespace FENDANIA.App.UI.ReleaseNotes;

public enum ReleaseNotesPresentationMarkerReadState
{
    Missing,
    Valid,
    Malformed
}
