using System.Reflection;

using QI.ReleaseNotes;

namespace FENDANIA.App.UI.ReleaseNotes;

/// <summary>
///     A parsed catalog whose one applicable entry has been resolved for this build.
/// </summary>
public sealed record EmbeddedReleaseNotesSelection(ReleaseNoteEntry Entry, int DetailsExpandedItemLimit);

/// <summary>
///     Accesses the client's embedded machine-readable release-note catalog.
/// </summary>
public static class EmbeddedReleaseNotesCatalog
{
    public const string ResourceName = "QuickInstaller.ReleaseNotes.release-notes.json";

    public static EmbeddedReleaseNotesSelection Load(
        Assembly assembly,
        ReleaseNotesChannel channel,
        string productVersion)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        // A missing resource throws rather than yielding an empty catalog.
        using var stream = assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException(
                $"The client assembly does not contain {ResourceName}.");
        // Copied into memory because the codec parses a whole byte array.
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        var catalog = ReleaseNotesCatalogCodec.Parse(memory.ToArray());
        return new EmbeddedReleaseNotesSelection(
            ReleaseNotesCatalogRules.SelectForBuild(catalog, channel, productVersion),
            catalog.DetailsExpandedItemLimit);
    }
}
