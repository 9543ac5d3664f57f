using System.Text.Json;

namespace QI.ReleaseNotes;

/// <summary>Which builds an entry is for: releases, or main builds (a version with a revision above 0).</summary>
public enum ReleaseNotesChannel
{
    None,
    Release,
    Main
}

public sealed record ReleaseNoteTextGroup(string Category, IReadOnlyList<string> Lines);

/// <summary>The notes of one version: a summary, and details the dialog may collapse.</summary>
public sealed record ReleaseNoteEntry(
    string Id,
    string? Version,
    DateOnly Date,
    IReadOnlyList<ReleaseNoteTextGroup> Summary,
    IReadOnlyList<ReleaseNoteTextGroup> Details)
{
    /// <summary>True when the details hold more lines than the dialog shows expanded.</summary>
    public bool CollapsesDetails(int limit) => Details.Sum(group => group.Lines.Count) > limit;
}

public static class ReleaseNoteText
{
    /// <summary>The line trimmed, with a capital first letter and a closing full stop.</summary>
    public static string AsSentence(string line)
    {
        var text = line.Trim();
        if (text.Length == 0)
        {
            return text;
        }
        text = char.ToUpperInvariant(text[0]) + text[1..];
        return text[^1] is '.' or '!' or '?' ? text : text + ".";
    }
}

/// <summary>The release-notes file: every entry, newest or not, and how many detail lines show expanded.</summary>
public sealed record ReleaseNotesCatalog(int DetailsExpandedItemLimit, IReadOnlyList<ReleaseNoteEntry> Entries);

public static class ReleaseNotesCatalogCodec
{
    /// <summary>Reads the UTF-8 JSON catalog; throws InvalidDataException when it is not a valid one.</summary>
    public static ReleaseNotesCatalog Parse(byte[] utf8Json)
    {
        ReleaseNotesCatalog? catalog;
        try
        {
            catalog = JsonSerializer.Deserialize<ReleaseNotesCatalog>(utf8Json, JsonSerializerOptions.Web);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The release-notes catalog is not valid JSON.", exception);
        }
        if (catalog?.Entries is not { Count: > 0 } || catalog.DetailsExpandedItemLimit < 1
            || catalog.Entries.Any(entry => string.IsNullOrWhiteSpace(entry.Id) || entry.Summary is null || entry.Details is null))
        {
            throw new InvalidDataException("The release-notes catalog has no entries, an entry without id or notes, or no details limit.");
        }
        return catalog;
    }
}

public static class ReleaseNotesCatalogRules
{
    /// <summary>
    /// The entry of the build: the newest entry whose version is not above the product version.
    /// A release build skips the entries of main builds.
    /// </summary>
    public static ReleaseNoteEntry SelectForBuild(ReleaseNotesCatalog catalog, ReleaseNotesChannel channel, string productVersion)
    {
        if (!System.Version.TryParse(productVersion, out var product))
        {
            throw new ArgumentException("The product version is not a version.", nameof(productVersion));
        }
        return catalog.Entries
            .Select(entry => (Entry: entry, Version: System.Version.TryParse(entry.Version, out var version) ? version : null))
            .Where(item => item.Version is not null && item.Version <= product
                && (channel == ReleaseNotesChannel.Main || item.Version.Revision <= 0))
            .OrderByDescending(item => item.Version)
            .Select(item => item.Entry)
            .FirstOrDefault()
            ?? throw new InvalidOperationException($"The release-notes catalog has no entry for {productVersion}.");
    }
}
