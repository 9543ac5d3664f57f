namespace FENDANIA.App.UI.ReleaseNotes;

/// <summary>Names the notes the user saw: the entry and its version.</summary>
public sealed record ReleaseNotesPresentationMarker(string Id, string Version);

/// <summary>The version a run was, and on which channel.</summary>
public sealed record ReleaseNotesPresentationVersion(QI.ReleaseNotes.ReleaseNotesChannel Channel, string Version);

/// <summary>The stored acknowledgement: missing, malformed, or the marker of the notes seen.</summary>
public sealed record ReleaseNotesPresentationMarkerReadResult(ReleaseNotesPresentationMarkerReadState State, ReleaseNotesPresentationMarker? Marker)
{
    public static ReleaseNotesPresentationMarkerReadResult Valid(ReleaseNotesPresentationMarker marker) => new(ReleaseNotesPresentationMarkerReadState.Valid, marker);

    public static ReleaseNotesPresentationMarkerReadResult Missing() => new(ReleaseNotesPresentationMarkerReadState.Missing, null);

    public static ReleaseNotesPresentationMarkerReadResult Malformed() => new(ReleaseNotesPresentationMarkerReadState.Malformed, null);
}
