namespace FENDANIA.App.Models;

/// <summary>
/// The user's chosen theme and color mode.
/// </summary>
/// <param name="ThemeId">
/// The id of the chosen theme, for example <c>"quick-installer"</c>.
/// </param>
/// <param name="ColorMode">
/// <see cref="ThemeColorMode.System"/> to follow the operating system's
/// Light/Dark setting, or a fixed mode to override it.
/// </param>
public sealed record ThemeSelection(string ThemeId, ThemeColorMode ColorMode)
{
    /// <summary>
    /// The theme applied when nothing has been saved yet, following the
    /// operating system's Light/Dark setting.
    /// </summary>
    public static ThemeSelection Default { get; } = new("quick-installer", ThemeColorMode.System);
}
