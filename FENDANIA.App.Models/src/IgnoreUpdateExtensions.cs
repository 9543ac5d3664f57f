/*
 * Decides whether an app's offered update is covered by the ignore rule in its settings, comparing
 * the rule type with the server-reported update kind, the version or the beta flag.
 */
namespace FENDANIA.App.Models;

public static class IgnoreUpdateExtensions
{
    public static bool IsIgnored(this IUpdateSWInstaller app)
    {
        var ignoreUpdate = app.AppSettings?.IgnoreUpdate;
        if (ignoreUpdate == null)
        {
            return false;
        }

        // A missing installer counts as Unknown, so only an All rule ignores it; every other rule
        // needs a known kind.
        var updateKind = app.SoftwareInstaller?.UpdateKind ?? FENDANIA.Models.Shared.UpdateKind.Unknown;
        if (updateKind == FENDANIA.Models.Shared.UpdateKind.Unknown)
        {
            return ignoreUpdate.IgnoreType == IgnoreVersionType.All;
        }

        switch (ignoreUpdate.IgnoreType)
        {
            case IgnoreVersionType.All:
                return true;
            case IgnoreVersionType.UntilNextMajor:
                // Example: UntilNextMajor ignores a Minor update but not a Major one.
                return updateKind is FENDANIA.Models.Shared.UpdateKind.Minor
                                or FENDANIA.Models.Shared.UpdateKind.Patch
                                or FENDANIA.Models.Shared.UpdateKind.PackageRevision;
            case IgnoreVersionType.UntilNextMinor:
                return updateKind is FENDANIA.Models.Shared.UpdateKind.Patch
                                or FENDANIA.Models.Shared.UpdateKind.PackageRevision;
            case IgnoreVersionType.Current:
                // Version equality; a null installer gives null, matching only a null
                // VersionToIgnore.
                return ignoreUpdate.VersionToIgnore == app.SoftwareInstaller?.AppVersionFull;
            case IgnoreVersionType.Beta:
                return app.SoftwareInstaller?.IsBeta ?? false;
        }

        // None and unlisted types are not ignored.
        return false;
    }
}
