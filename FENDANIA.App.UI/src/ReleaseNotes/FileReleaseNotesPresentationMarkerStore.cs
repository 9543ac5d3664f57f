using System.Text.Json;
using FENDANIA.Models.Shared;

namespace FENDANIA.App.UI.ReleaseNotes;

/// <summary>
/// Keeps the release-notes presentation state in a JSON file in the user's local folder.
/// A missing file is a fresh state; an unreadable one keeps its baseline out and reads as malformed.
/// </summary>
public sealed class FileReleaseNotesPresentationMarkerStore(string filePath) : IReleaseNotesPresentationMarkerStore
{
    public const string DefaultFileName = "ReleaseNotesPresentation.json";

    private sealed record StoredState(ReleaseNotesPresentationMarker? Acknowledged, ReleaseNotesPresentationVersion? Baseline, ReleaseNotesPresentationMarker? PendingMarker);

    public FileReleaseNotesPresentationMarkerStore()
        : this(Path.Combine(AppVariables.AppUserLocalStorageFolder, DefaultFileName))
    {
    }

    public ReleaseNotesPresentationState Load()
    {
        if (!File.Exists(filePath))
        {
            return ReleaseNotesPresentationState.Fresh();
        }
        StoredState? stored;
        try
        {
            // Only JsonException is caught. I/O errors propagate to the caller. A JSON null
            // literal also yields null.
            stored = JsonSerializer.Deserialize<StoredState>(File.ReadAllText(filePath), JsonSerializerOptions.Web);
        }
        catch (JsonException)
        {
            stored = null;
        }
        // && binds tighter than ||. An acknowledgement with a blank Id or Version makes the whole
        // file malformed, and the stored baseline and pending marker are then dropped too.
        if (stored is null || stored.Acknowledged is { } marker && (string.IsNullOrWhiteSpace(marker.Id) || string.IsNullOrWhiteSpace(marker.Version)))
        {
            return ReleaseNotesPresentationState.Fresh() with { Acknowledgement = ReleaseNotesPresentationMarkerReadResult.Malformed() };
        }
        return new ReleaseNotesPresentationState(
            stored.Acknowledged is { } acknowledged ? ReleaseNotesPresentationMarkerReadResult.Valid(acknowledged) : ReleaseNotesPresentationMarkerReadResult.Missing(),
            stored.Baseline,
            stored.PendingMarker);
    }

    public void Save(ReleaseNotesPresentationState state)
    {
        // GetFullPath lets a relative file path still resolve to a parent folder.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
        // Written to a temporary file and then moved over the target, so the target only ever
        // holds a complete file. An interrupted save leaves at most the .tmp file.
        var temporary = filePath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(new StoredState(
            state.Acknowledgement.State == ReleaseNotesPresentationMarkerReadState.Valid ? state.Acknowledgement.Marker : null,
            state.Baseline,
            state.PendingMarker), JsonSerializerOptions.Web));
        File.Move(temporary, filePath, overwrite: true);
    }
}
