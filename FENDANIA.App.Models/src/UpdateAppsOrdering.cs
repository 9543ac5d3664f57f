/*
 * Sorts update entries for installed apps. Compare ranks two entries by app family name (AppName,
 * falling back to DisplayName), then newest version, platform rank, display name and publisher.
 * Order applies Compare as a stable sort and can then run OrderByStatus. When a confirmed-batch
 * rank function is also given, Order reorders the ranked apps among the positions they already
 * hold.
 */
using ZalnoRia.InstalledApps;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENDANIA.App.Models
{
    public static class UpdateAppsOrdering
    {
	        public static List<T> Order<T>(
	            IEnumerable<T> apps,
	            bool byStatus,
	            Func<T, int?>? confirmedBatchRank = null,
	            UpdateAppsAppNameSortDirection appNameDirection = UpdateAppsAppNameSortDirection.Ascending)
	            where T : IUpdateSWInstaller
        {
            ArgumentNullException.ThrowIfNull(apps);
			// appNameDirection flips only the family-name key; the version, platform, display-name
			// and publisher tie-breakers keep their own direction.
			var ordered = apps.OrderBy(app => app, Comparer<T>.Create(
				(left, right) => Compare(left, right, appNameDirection))).ToList();
            if (byStatus)
            {
                // The status ordering runs first, before the confirmed slots are filled.
                ordered = ordered.Cast<IUpdateSWInstaller>().OrderByStatus().Cast<T>().ToList();
            }
            // confirmedBatchRank is ignored unless byStatus is set.
            if (byStatus && confirmedBatchRank is not null)
            {
                // Confirmed execution trumps queue status, but the original
                // installed-app tie-breakers remain stable within either group.
                var byConfirmedRank = ordered
                    .Select((app, index) => (App: app, Index: index,
                        Rank: confirmedBatchRank(app)))
                    .Where(item => item.Rank.HasValue)
                    .OrderBy(item => item.Rank!.Value)
                    .ThenBy(item => item.Index)
                    .Select(item => item.App)
                    .ToArray();

                // Ranked apps are written back into the slots that ranked apps already occupy, so
                // unranked apps don't move. Example: [A rank 2, B none, C rank 1] gives
                // byConfirmedRank [C, A], and slots 0 and 2 produce [C, B, A]. confirmedBatchRank
                // is called again here and must give each app the same answer as before, or the
                // slot count and the array length differ.
                for (int confirmed = 0, destination = 0; destination < ordered.Count; destination++)
                {
                    if (confirmedBatchRank(ordered[destination]).HasValue)
                    {
                        ordered[destination] = byConfirmedRank[confirmed++];
                    }
                }
            }

            return ordered;
        }

		public static int Compare<T>(
			T? left,
			T? right,
			UpdateAppsAppNameSortDirection appNameDirection = UpdateAppsAppNameSortDirection.Ascending) where T : IUpdateSWInstaller
        {
            if (ReferenceEquals(left, right)) return 0;
            // Nulls sort before any entry.
            if (left is null) return -1;
            if (right is null) return 1;

            var result = System.StringComparer.OrdinalIgnoreCase.Compare(
                GetAppFamilyName(left), GetAppFamilyName(right));
			if (result != 0)
			{
				return appNameDirection == UpdateAppsAppNameSortDirection.Descending ? -result : result;
			}

            // Example: 2.0 against 1.5 returns -1, so 2.0 comes first; an entry without a version
            // sorts after one that has a version.
            result = CompareVersionsNewestFirst(left.DisplayVersionFull, right.DisplayVersionFull);
            if (result != 0) return result;

            result = GetPlatformRank(left.Platform).CompareTo(GetPlatformRank(right.Platform));
            if (result != 0) return result;

            result = System.StringComparer.OrdinalIgnoreCase.Compare(left.DisplayName, right.DisplayName);
            if (result != 0) return result;

            return System.StringComparer.OrdinalIgnoreCase.Compare(left.Publisher, right.Publisher);
        }

        /// <summary>
        /// An empty or whitespace AppName falls back to DisplayName, and then to an empty string.
        /// </summary>
        private static string GetAppFamilyName(IUpdateSWInstaller app) =>
            !string.IsNullOrWhiteSpace(app.AppName) ? app.AppName : app.DisplayName ?? string.Empty;

        private static int CompareVersionsNewestFirst(Version? left, Version? right)
        {
            if (left is null) return right is null ? 0 : 1;
            return right is null ? -1 : right.CompareTo(left);
        }

        /// <summary>
        /// Lower ranks sort first: x64, then x86, arm64, arm32, anycpu and unknown. Any
        /// other value shares the last rank, 7.
        /// </summary>
        private static int GetPlatformRank(PlatformType platform) => platform switch
        {
            PlatformType.x64 => 0,
            PlatformType.x86 => 1,
            PlatformType.Arm64 => 2,
            PlatformType.Arm32 => 3,
            PlatformType.AnyCpu => 5,
            PlatformType.Undefined => 6,
            _ => 7
        };
    }
}
