/*
 * Holds the installed-app fields used to find its registry key again, together with the current
 * key path and a preferred version.
 */
namespace ZalnoRia.InstalledApps.Models;

public sealed record RegistryKeyRebindIdentity(
    string? AppName,
    string? DisplayName,
    string? DisplayVersion,
    string? Publisher,
    PlatformType Platform,
    int Language,
    bool IsCurrentUser,
    bool IsMsix,
    string? PackageFamilyName,
    string? CurrentRegistryKey,
    string? PreferredVersion)
{
    /// <summary>
    /// IsCurrentUser comes from the key path when one exists. A key under HKEY_LOCAL_MACHINE yields
    /// false even if app.IsCurrentUser is true; only a blank key falls back to the app's flag.
    /// </summary>
    public static RegistryKeyRebindIdentity From(IInstalledApp app, string? preferredVersion) => new(
        app.AppName,
        app.DisplayName,
        app.DisplayVersion,
        app.Publisher,
        app.Platform,
        app.Language,
        (app.RegKeyString?.StartsWith(@"HKEY_CURRENT_USER\", StringComparison.OrdinalIgnoreCase) ?? false) || (string.IsNullOrWhiteSpace(app.RegKeyString) && app.IsCurrentUser),
        app.IsMsix,
        app.PackageFamilyName,
        app.RegKeyString,
        preferredVersion);
}
