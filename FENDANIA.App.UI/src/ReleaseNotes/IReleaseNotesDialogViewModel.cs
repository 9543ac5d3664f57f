/*
 * Read-only release note data for a dialog, plus one settable flag for expanding the details.
 */
using QI.ReleaseNotes;

namespace FENDANIA.App.UI.ReleaseNotes;

public interface IReleaseNotesDialogViewModel
{
    ReleaseNoteEntry Entry { get; }

    string Version { get; }

    string Date { get; }

    bool ShowsDetailsToggle { get; }

    bool AreDetailsExpanded { get; set; }
}
