namespace FENDANIA.App.UI.ReleaseNotes;

/// <summary>
///     The durable release-note presentation acknowledgement and elapsed-update baseline.
/// </summary>
public sealed record ReleaseNotesPresentationState(
    ReleaseNotesPresentationMarkerReadResult Acknowledgement,
    ReleaseNotesPresentationVersion? Baseline,
    ReleaseNotesPresentationMarker? PendingMarker)
{
    /// <summary>
    ///     Returns the state for an installation with no release-note presentation history.
    /// </summary>
    public static ReleaseNotesPresentationState Fresh()
    {
        // No acknowledgement and no baseline leave the coordinator nothing to compare against, so
        // it treats the installation as not upgraded and shows nothing.
        return new ReleaseNotesPresentationState(
            ReleaseNotesPresentationMarkerReadResult.Missing(),
            Baseline: null,
            PendingMarker: null);
    }
}
