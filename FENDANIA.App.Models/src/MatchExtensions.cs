/*
 * Matches installed apps against available installer packages. Every filter requires the package's
 * AppNames to contain the app's AppName or DisplayName, the same portable and per-user kind, the
 * same MSI kind when the package sets one, and an overlapping platform bit when the app's platform
 * is defined. GetUpdateMatch then checks language and version type and picks a single update. The
 * single-app GetMatches returns every candidate, newest first, and the list overload joins those
 * results for many apps.
 */
using ZalnoRia.InstalledApps;
using ZalnoRia.InstalledApps.Models;
using FENDANIA.Models.Shared;

namespace FENDANIA.App.Models;

public static class MatchExtensions
{
    public static SWInstaller? GetUpdateMatch(this IUpdateSWInstaller app, IEnumerable<SWInstaller> updates, bool includeBetas)
    {
        // Without a version to compare against, no package can be chosen as an update.
        if (app.MatchVersion == null)
        {
            return null;
        }
        var packages = updates.Where(x =>
        {
            if (!x.AppNames.Any(y => StringExtensions.EqualsX(y, app.AppName)) &&
                !x.AppNames.Any(y => StringExtensions.EqualsX(y, app.DisplayName)))
            {
                return false;
            }
            if (x.IsMsi.HasValue && x.IsMsi.Value != app.IsMsi)
            {
                return false;
            }
            if (x.IsCurrentUserOnly != app.IsCurrentUser)
            {
                return false;
            }
            if (app.Platform != PlatformType.Undefined && ((int)app.Platform & (int)x.Platforms) <= 0)
            {
                return false;
            }
            return x.IsPortable == app.IsPortable;
        }).OrderByDescending(x => x.Platforms).ThenByDescending(x => x.AppVersionFull).ToList();
        var list = new List<SWInstaller>();
        foreach (var installer in packages)
        {
            // A language of 0 on either side matches any language.
            if ((app.Language == 0 || installer.LCID == 0 || installer.LCID == app.Language) && installer.VersionSeparation.IsVersionTypeMatch(installer.AppVersionFull, app.MatchVersion))
            {
                list.Add(installer);
            }
        }
        if (!includeBetas)
        {
            var betas = list.Where(x => x.IsBeta).ToList();
            var stableReleases = list.Where(x => !x.IsBeta).ToList();
            // The beta rule applies only when both kinds remain, so a list of betas alone is
            // returned as it is.
            if (betas.Any() && stableReleases.Any())
            {
                var newerBetas = betas.Where(x => VersionExtensions.IsNewer(x.AppVersionFull, app.MatchVersion));
                // Stable releases win when any of them is newer than or equal to MatchVersion;
                // otherwise newer betas win; if none is newer, the stable list is kept.
                if (stableReleases.Any(x => VersionExtensions.IsNewer(x.AppVersionFull, app.MatchVersion) || app.MatchVersion.Equals(x.AppVersionFull)))
                {
                    list = stableReleases;
                }
                else if (newerBetas.Any())
                {
                    list = newerBetas.ToList();
                }
                else
                {
                    list = stableReleases;
                }
            }
        }
        return list.FirstOrDefault();
    }

    public static List<SWInstaller> GetMatches(this IEnumerable<SWInstaller> list, ILocalApp likeApp)
    {
        return list.Where(x =>
        {
            if (x.IsPortable != likeApp.IsPortable)
            {
                return false;
            }
            if (x.IsCurrentUserOnly != likeApp.IsCurrentUser)
            {
                return false;
            }
            if (x.IsMsi.HasValue && x.IsMsi.Value != likeApp.IsMsi)
            {
                return false;
            }
            if (!x.AppNames.Any(y => StringExtensions.EqualsX(y, likeApp.AppName)) &&
                !x.AppNames.Any(y => StringExtensions.EqualsX(y, likeApp.DisplayName)))
            {
                return false;
            }
            if (likeApp.Platform != PlatformType.Undefined && ((int)likeApp.Platform & (int)x.Platforms) == 0)
            {
                return false;
            }
            return x.LCID == 0 || likeApp.Language == 0 || x.LCID == likeApp.Language;
        }).OrderByDescending(x => x.AppVersionFull).ToList();
    }

    public static List<SWInstaller> GetMatches(this IList<SWInstaller> swPackages, IList<IUpdateSWInstaller> apps)
    {
        var correctedApps = new List<SWInstaller>(apps.Count);
        foreach (var app in apps)
        {
            var matches = swPackages.GetMatches(app);
            if (matches.Count != 0)
            {
                // The same installer can be added more than once if it matches several apps.
                correctedApps.AddRange(matches);
            }
        }
        return correctedApps;
    }

    public static bool IsRelatedApp(this IUpdateSWInstaller swInstaller, SWRelatedApp swRelatedApp)
    {
        // An empty related-app publisher accepts any publisher.
        return (swInstaller.AppName.EqualsX(swRelatedApp.AppName) || swInstaller.AppDisplayName.EqualsX(swRelatedApp.AppName)) &&
               (string.IsNullOrEmpty(swRelatedApp.Publisher) || swInstaller.Publisher.EqualsX(swRelatedApp.Publisher));
    }
}
