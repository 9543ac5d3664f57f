namespace FENDANIA.App.UI.Settings;

/// <summary>
/// A navigation target across Settings surfaces.
/// </summary>
public sealed record SettingsRoute(
    SettingsCategory Category,
    string? SectionAnchor = null,
    string? SettingAnchor = null)
{
    /// <summary>
    /// Used when no route has been requested yet in this session.
    /// </summary>
    public static SettingsRoute Default { get; } = new(SettingsCategory.AppearanceAndLanguage);
}

/// <summary>
/// Holds session-only Settings navigation memory. A null request resolves to the last route, or to the default route.
/// </summary>
public sealed class SettingsSessionRouteMemory
{
    private SettingsRoute? _lastRoute;

    public SettingsRoute Resolve(SettingsRoute? requestedRoute = null)
    {
        // A given request replaces the stored route; a null request reuses the last route, or
        // Default the first time.
        _lastRoute = requestedRoute ?? _lastRoute ?? SettingsRoute.Default;
        return _lastRoute;
    }
}
