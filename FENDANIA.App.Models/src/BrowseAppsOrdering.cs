/*
 * Orders Browse apps. Compare ranks two entries, each paired with the index of one of its Choices,
 * through the v1 sort key: name weight, then the choice's version weight and platforms, then the
 * beta flag, the portable flag and a source tie key. Order sorts SWPackageModel items by similar
 * keys read from each SelectedInstall.
 */
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENDANIA.App.Models
{
    public static class BrowseAppsOrdering
    {
        public static int Compare(
            BrowseAppDto left,
            int leftChoiceIndex,
            BrowseAppDto right,
            int rightChoiceIndex)
        {
            // A sort key in any other version, on either side, throws before any choice is read.
            if (left.SortKey.Version != 1 || right.SortKey.Version != 1)
            {
                throw new System.IO.InvalidDataException(
                    "Unsupported Browse sort key version.");
            }

            var leftChoice = left.Choices[leftChoiceIndex];
            var rightChoice = right.Choices[rightChoiceIndex];
            var comparison = left.SortKey.NameWeight
                .AsSpan()
                .SequenceCompareTo(right.SortKey.NameWeight);
            if (comparison != 0)
            {
                return comparison;
            }

            // Negated so the larger weight sorts first: [2] against [1] compares as 1 and is
            // returned as -1, which puts the left choice first.
            comparison = -leftChoice.DisplayVersionWeight
                .AsSpan()
                .SequenceCompareTo(rightChoice.DisplayVersionWeight);
            if (comparison != 0)
            {
                return comparison;
            }

            comparison = rightChoice.Platforms.CompareTo(leftChoice.Platforms);
            if (comparison != 0) return comparison;

            // The reversed arguments put beta before non-beta. The portable check below keeps
            // natural order, so non-portable entries come first.
            comparison = right.Key.IsBeta.CompareTo(left.Key.IsBeta);
            if (comparison != 0) return comparison;

            comparison = (left.Key.DisplayPackageType == DisplayPackageType.Portable)
                .CompareTo(right.Key.DisplayPackageType == DisplayPackageType.Portable);
            if (comparison != 0) return comparison;

            return left.SortKey.SourceTieKey
                .AsSpan()
                .SequenceCompareTo(right.SortKey.SourceTieKey);
        }

        public static List<T> Order<T>(IEnumerable<T> apps, bool byStatus) where T : SWPackageModel
        {
            ArgumentNullException.ThrowIfNull(apps);
            var ordered = apps.OrderBy(app => app.AppDisplayName)
                .ThenByDescending(app => app.SelectedInstall?.AppDisplayVersion)
                .ThenByDescending(app => app.SelectedInstall?.Platforms)
                .ThenByDescending(app => app.SelectedInstall?.IsBeta)
                .ThenBy(app => app.SelectedInstall?.IsPortable);

            // OrderBy is stable, so this re-sort moves Queued apps first and keeps the earlier
            // order within each group.
            if (byStatus)
            {
                ordered = ordered.OrderByDescending(app => app.SWStatus.Status == SWPackageStatus.Queued);
            }

            return ordered.ToList();
        }
    }
}
