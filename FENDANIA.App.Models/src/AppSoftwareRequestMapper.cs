/*
 * Turns locally installed app records into catalog request objects. The list method drops null or
 * unnamed items, maps each one with its own AppKey and returns them sorted. The single-item mapper
 * checks the key and the name, fills the display fields with fallbacks and converts the platform
 * through ToCatalogPlatform.
 */
using ZalnoRia.Core;
using ZalnoRia.InstalledApps;
using ZalnoRia.InstalledApps.Models;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1;

namespace FENDANIA.App.Models;

public static class AppSoftwareRequestMapper
{
    public static InstallPlatformType ToCatalogPlatform(this PlatformType platform)
    {
        // Any value other than 255 passes through unchanged via a short cast, while 255 is
        // replaced by 31; for example, 2 gives 2 and 255 gives 31.
        int value = (int)platform != 255 ? (short)platform : 31;
        return (InstallPlatformType)value;
    }

    public static List<AppSoftwareRequest> MapToAppSoftwareRequests(this IEnumerable<IUpdateSWInstaller> items)
    {
        // Names that are only whitespace are filtered out here, so the mapper's empty-name check
        // never fires for these items. An item with an empty AppKey still throws ArgumentException
        // out of the whole call.
        return items.Where(x => x is not null && !string.IsNullOrWhiteSpace(x.AppName)
                                    ).Select(x => x.MapToAppSoftwareRequest(x.AppKey))
                    .OrderBy(x => x.AppName)
                    .ThenBy(x => x.Publisher)
                    .ThenBy(x => x.AppDisplayVersion)
                    .ThenBy(x => x.Platform)
                    .ToList();
    }

    public static AppSoftwareRequest MapToAppSoftwareRequest<T>(this T item, Guid appKey)
        where T : ILocalApp
    {
        if (appKey == Guid.Empty)
        {
            throw new ArgumentException("Update key cannot be empty.", nameof(appKey));
        }

        if (string.IsNullOrEmpty(item.AppName))
        {
            throw new ArgumentException("The item's AppName cannot be empty.", nameof(item));
        }

        // DisplayName falls back to AppName and DisplayVersion to an empty string. The description
        // version comes from Comments when the executable's FileDescription yields none.
        return new AppSoftwareRequest
        {
            AppKey = appKey,
            AppName = item.AppName,
            Publisher = item.Publisher,
            AppDisplayName = item.DisplayName ?? item.AppName,
            AppDisplayVersion = item.DisplayVersion ?? string.Empty,
            AppExecDisplayVersion = item.ExecutableVersionInfo?.GetFileVersion()?.ToString(),
            AppExecProductVersion = item.ExecutableVersionInfo?.GetFileVersion(productVersion: true)?.ToString(),
            AppExecDescriptionVersion = item.ExecutableVersionInfo?.FileDescription?.GetVersionInString() ??
                                        item.Comments?.GetVersionInString(),
            DisplayNameVersion = item.DisplayNameVersion,
            Platform = item.Platform.ToCatalogPlatform(),
            Lcid = item.Language,
            PackageType = item.GetPackageType(),
            IsCurrentUser = item.IsCurrentUser
        };
    }
}
