using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENDANIA.App.Models;

public static class SWPackageModelExtensions
{
    /// <summary>
    /// Picks the best-matching install package using ordered selection inputs.
    ///
    /// Candidates without an installer are dropped, then narrowed to the first preferred
    /// platform that has any. The PackageArchitecturePolicy orders the rest using the
    /// preferred LCIDs and the first one is taken.
    /// </summary>
    public static SWPackageInstallModel GetPreferredSWPackageInstalls(
        this List<SWPackageInstallModel> swPackageInstalls,
        IEnumerable<int> preferredLCIDs,
        InstallOrder<InstallPlatformType> preferredPlatforms,
        PackageArchitecturePolicy policy)
    {
        var candidates = swPackageInstalls.Where(x => x.SoftwareInstaller != null).ToList();

        // Platforms are tried in the caller's order; if none has a candidate, all candidates stay
        // in play.
        foreach (var preferred in preferredPlatforms.Distinct())
        {
            // Equality is exact, so a package listing several platforms matches only that exact
            // value.
            var atPlatform = candidates.Where(x => x.Platforms == preferred).ToList();
            if (atPlatform.Count > 0)
            {
                candidates = atPlatform;
                break;
            }
        }

        // The policy returning nothing, including an empty input list, throws rather than
        // returning null.
        var chosen = policy
            .Order(candidates.Select(x => x.SoftwareInstaller), preferredLCIDs)
            .FirstOrDefault()
            ?? throw new ArgumentOutOfRangeException(nameof(swPackageInstalls), "No runnable packages are available.");

        // The chosen installer is matched by reference back to its wrapping package.
        return candidates.First(x => x.SoftwareInstaller == chosen);
    }
}
