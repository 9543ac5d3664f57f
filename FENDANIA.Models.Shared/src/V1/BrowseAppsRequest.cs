/*
 * Carries the filters for one page of an app browse: host and runnable platforms, language, search
 * text, categories, license, install type and page index.
 */
using System.Collections.Generic;

namespace FENDANIA.Models.Shared.V1;

public sealed record BrowseAppsRequest(
    string OSVersion,
    InstallPlatformType NativeHostPlatform,
    InstallPlatformType RunnablePlatforms,
    int PreferredLanguage,
    string SearchText,
    IReadOnlyList<int> CategoryIds,
    bool SearchAllCategories,
    LicenseTypeEnum LicenseType,
    int InstallType,
    bool SearchDescriptions,
    int PageIndex)
{
    /// <summary>
    /// These constants bound the length of SearchText; the record itself does not check them.
    /// </summary>
    public const int MinSearchTextLength = 2;
    public const int MaxSearchTextLength = 512;
}
