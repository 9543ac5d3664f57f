/*
 * Sorts update rows by app name through UpdateAppsOrdering, following the SortDirection that the
 * Syncfusion grid sets through ISortDirection; non-update values compare as equal.
 */
using System.ComponentModel;
using FENDANIA.App.Models;
using Syncfusion.Data;

namespace FENDANIA.App.UI.Controls;

public sealed class UpdateAppsNameSortComparer : IComparer<object?>, ISortDirection
{
    public ListSortDirection SortDirection { get; set; }

    public int Compare(object? x, object? y)
    {
        if (x is not IUpdateSWInstaller left || y is not IUpdateSWInstaller right)
        {
            return 0;
        }

        var ascending = UpdateAppsOrdering.Compare(
            left,
            right,
            UpdateAppsAppNameSortDirection.Ascending);

        if (SortDirection != ListSortDirection.Descending)
        {
            return ascending;
        }

        var descending = UpdateAppsOrdering.Compare(
            left,
            right,
            UpdateAppsAppNameSortDirection.Descending);

        // When the ascending and descending calls agree, for example both return 1, the sign is
        // flipped to -1; when they differ, the ascending result is returned.
        return ascending == descending ? -ascending : ascending;
    }
}
