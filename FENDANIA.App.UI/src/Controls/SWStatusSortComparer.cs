/*
 * Orders software installer rows by a numeric status rank, with higher ranks first, because
 * Compare compares the right rank with the left. When x is an IUpdateSWInstaller, y must be one
 * too, otherwise the result is 0; these pairs use GetUpdateSortOrder, which also weighs update
 * kind, submission and installer-error flags. Otherwise both values must be ISWInstallerItem and
 * are ranked by GetSWInstallerSortOrder, which looks only at the package status. Any other pair
 * compares as equal.
 */
using System.Collections;
using FENDANIA.App.Models;

namespace FENDANIA.App.UI.Controls;

public class SWStatusSortComparer : IComparer<object?>, IComparer
{
    public int Compare(object? x, object? y)
    {
        if (x is not IUpdateSWInstaller leftUpdateItem)
        {
            if (x is not ISWInstallerItem left || y is not ISWInstallerItem right)
            {
                return 0;
            }

            var leftSwInstallerOrder = GetSWInstallerSortOrder(left);
            var rightSwInstallerOrder = GetSWInstallerSortOrder(right);
            // Reversed operands sort descending: a Preparing item (10) comes before a NotChecked
            // item (1).
            return rightSwInstallerOrder.CompareTo(leftSwInstallerOrder);
        }

        if (y is not IUpdateSWInstaller right2)
        {
            return 0;
        }

        var leftUpdateOrder = GetUpdateSortOrder(leftUpdateItem);
        var rightUpdateOrder = GetUpdateSortOrder(right2);
        return rightUpdateOrder.CompareTo(leftUpdateOrder);
    }

    /// <summary>
    /// Checks run in order and the first match wins, so a NotChecked item ranks 1 even when it has
    /// a major update.
    /// </summary>
    private static int GetUpdateSortOrder(IUpdateSWInstaller item)
    {
        if (item.SWStatus.Status == SWPackageStatus.NotChecked)
        {
            return 1;
        }

        if (item.SWStatus.Status == SWPackageStatus.Processing)
        {
            return 2;
        }

        if (item.IsMajorUpdate)
        {
            return 3;
        }

        if (item.IsMinorUpdate)
        {
            return 4;
        }

        if (item.SWStatus.Status == SWPackageStatus.NoDefinitionAvailable)
        {
            return 5;
        }

        if (item.SWStatus.Status == SWPackageStatus.Error || item.SWStatus.Status == SWPackageStatus.NotCompleted)
        {
            return 6;
        }

        if (item.IsUpdateAvailable)
        {
            return 7;
        }

        // Submission flags count only when there is no installer error; with an error, the item
        // falls through to the remaining status checks.
        if (!item.HasSoftwareInstallerError)
        {
            if (item.IsSubmittedByMe)
            {
                return 8;
            }

            if (item.IsSubmitted)
            {
                return 9;
            }
        }

        // ProgressChanged shares rank 9 with items submitted by others, so those rows tie.
        if (item.SWStatus.Status == SWPackageStatus.ProgressChanged)
        {
            return 9;
        }

        if (item.SWStatus.Status == SWPackageStatus.Preparing)
        {
            return 10;
        }

        // Any other status ranks 11 and therefore sorts first.
        return 11;
    }

    /// <summary>
    /// Unlike the update ranking, Completed has its own rank, update availability is read from the
    /// status value, and ranks 7 and 8 never occur.
    /// </summary>
    private static int GetSWInstallerSortOrder(ISWInstallerItem item)
    {
        if (item.SWStatus.Status == SWPackageStatus.NotChecked)
        {
            return 1;
        }

        if (item.SWStatus.Status == SWPackageStatus.Processing)
        {
            return 2;
        }

        if (item.SWStatus.Status == SWPackageStatus.Completed)
        {
            return 3;
        }

        if (item.SWStatus.Status is SWPackageStatus.MajorUpdateAvailable or SWPackageStatus.MinorUpdateAvailable)
        {
            return 4;
        }

        if (item.SWStatus.Status == SWPackageStatus.NoDefinitionAvailable)
        {
            return 5;
        }

        if (item.SWStatus.Status == SWPackageStatus.Error || item.SWStatus.Status == SWPackageStatus.NotCompleted)
        {
            return 6;
        }

        if (item.SWStatus.Status == SWPackageStatus.ProgressChanged)
        {
            return 9;
        }

        if (item.SWStatus.Status == SWPackageStatus.Preparing)
        {
            return 10;
        }

        return 11;
    }
}
