/*
 * Builds localized status and notification text for an automatic update run. The summary counts
 * the items in each outcome group, and the detail lists the names in each group that has items.
 * The failure notice lists the names it is given. Every name list is trimmed, de-duplicated and
 * capped in the same way.
 */
using ZalnoRia.Core.WPF.Localization;

namespace FENDANIA.App.UI.Services;

public static class AutomaticUpdateRunText
{
    /// <summary>
    /// Names beyond this count are dropped and replaced by a trailing ellipsis.
    /// </summary>
    private const int MaximumNamesPerGroup = 8;
    /// <summary>
    /// Longer display names are cut to this many characters, trailing whitespace is removed, and an
    /// ellipsis is added.
    /// </summary>
    private const int MaximumNameLength = 64;

    public static string StatusSummary(IReadOnlyCollection<AutomaticUpdateRunItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        return Loc.Get(
            "Status.AutomaticUpdateRunSummaryFormat",
            Count(items, AutomaticUpdateRunItemOutcome.Updated),
            Count(items, AutomaticUpdateRunItemOutcome.Skipped),
            Count(items, AutomaticUpdateRunItemOutcome.Failed));
    }

    public static string StatusDetail(IReadOnlyCollection<AutomaticUpdateRunItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        var parts = new List<string>(capacity: 3);
        AddGroup(parts, items, AutomaticUpdateRunItemOutcome.Updated, "Status.AutomaticUpdateRunUpdatedFormat");
        AddGroup(parts, items, AutomaticUpdateRunItemOutcome.Skipped, "Status.AutomaticUpdateRunSkippedFormat");
        AddGroup(parts, items, AutomaticUpdateRunItemOutcome.Failed, "Status.AutomaticUpdateRunFailedFormat");
        // Groups with no items add no part, so a run with no items gives an empty string.
        return string.Join(" · ", parts);
    }

    public static string FailureNotification(IReadOnlyCollection<AutomaticUpdateRunItem> failures)
    {
        ArgumentNullException.ThrowIfNull(failures);
        return Loc.Get("Notifications.AutomaticUpdateFailedFormat", Names(failures));
    }

    private static void AddGroup(
        List<string> parts,
        IEnumerable<AutomaticUpdateRunItem> items,
        AutomaticUpdateRunItemOutcome outcome,
        string formatKey)
    {
        var group = items.Where(item => item.Outcome == outcome).ToArray();
        if (group.Length > 0)
        {
            parts.Add(Loc.Get(formatKey, Names(group)));
        }
    }

    private static string Names(IReadOnlyCollection<AutomaticUpdateRunItem> items)
    {
        // Names are truncated before Distinct runs, so two long names that share their first 64
        // characters become one entry.
        var names = items.Select(item => item.DisplayName.Length <= MaximumNameLength
                ? item.DisplayName
                : item.DisplayName[..MaximumNameLength].TrimEnd() + "…")
            .Distinct(StringComparer.CurrentCulture)
            .ToArray();
        var visible = string.Join(", ", names.Take(MaximumNamesPerGroup));
        // With ten distinct names, the first eight are shown followed by ", …". With exactly eight
        // names, no marker is added.
        return names.Length > MaximumNamesPerGroup ? visible + ", …" : visible;
    }

    private static int Count(
        IEnumerable<AutomaticUpdateRunItem> items,
        AutomaticUpdateRunItemOutcome outcome) => items.Count(item => item.Outcome == outcome);
}
