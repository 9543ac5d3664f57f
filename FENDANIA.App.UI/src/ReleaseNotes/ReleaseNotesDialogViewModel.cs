/*
 * Builds a bindable view of one release-note entry. The constructor merges summary and detail
 * groups that share a category, turns each line into a sentence, and decides once whether the
 * details start collapsed behind a toggle. After construction only the expanded flag can change,
 * and setting it raises change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using QI.ReleaseNotes;

namespace FENDANIA.App.UI.ReleaseNotes;

/// <summary>
///     Exposes the normalized release-note entry for data binding.
/// </summary>
public sealed class ReleaseNotesDialogViewModel : ObservableRecipient, IReleaseNotesDialogViewModel
{
    private bool _areDetailsExpanded;

    public ReleaseNotesDialogViewModel(ReleaseNoteEntry entry, int detailsExpandedItemLimit)
    {
        Entry = entry ?? throw new ArgumentNullException(nameof(entry));
        if (detailsExpandedItemLimit < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(detailsExpandedItemLimit));
        }
        Summary = GroupByCategory(entry.Summary);
        Details = GroupByCategory(entry.Details);
        ShowsDetailsToggle = entry.CollapsesDetails(detailsExpandedItemLimit);
        // Details start expanded exactly when no toggle is shown, so an entry without the toggle
        // never hides its details.
        AreDetailsExpanded = !ShowsDetailsToggle;
    }

    public ReleaseNoteEntry Entry { get; }
    public IReadOnlyList<ReleaseNoteTextGroup> Summary { get; }
    public IReadOnlyList<ReleaseNoteTextGroup> Details { get; }
    public string Version => Entry.Version ?? string.Empty;
    public string Date => Entry.Date.ToString("d", System.Globalization.CultureInfo.CurrentCulture);
    public bool ShowsDetailsToggle { get; }

    public bool AreDetailsExpanded
    {
        get => _areDetailsExpanded;
        set => SetProperty(ref _areDetailsExpanded, value);
    }

    /// <summary>
    /// Categories match ordinally and keep the order of their first appearance, so groups
    /// (Fixed:[a]), (Added:[b]), (Fixed:[c]) become (Fixed:[a, c]), (Added:[b]).
    /// </summary>
    private static IReadOnlyList<ReleaseNoteTextGroup> GroupByCategory(
        IReadOnlyList<ReleaseNoteTextGroup> groups)
    {
        return groups
            .GroupBy(group => group.Category, StringComparer.Ordinal)
            .Select(group => new ReleaseNoteTextGroup(group.Key,
                group.SelectMany(item => item.Lines)
                    .Select(ReleaseNoteText.AsSentence)
                    .ToArray()))
            .ToArray();
    }
}
