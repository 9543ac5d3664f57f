/*
 * Record carrying a browse request for import candidates: OS version, native and runnable
 * platforms, preferred language and the app names to look up.
 */
using ZalnoRia.Core.Common.InstallPackage;

namespace FENDANIA.Models.Shared.V1;

public sealed record BrowseImportCandidatesRequest(
    string OSVersion,
    InstallPlatformType NativeHostPlatform,
    InstallPlatformType RunnablePlatforms,
    int PreferredLanguage,
    IReadOnlyList<string> AppNames)
{
    /// <summary>
    /// Limits on how many AppNames entries and how long each name may be.
    /// </summary>
    public const int MaxAppNames             = 1000;
    public const int MaxAppNameLength        = 255;
}
