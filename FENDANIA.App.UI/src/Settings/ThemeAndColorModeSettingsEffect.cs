using FENDANIA.App.Models;
using FENDANIA.App.UI.Theming;

namespace FENDANIA.App.UI.Settings;

/// <summary>
/// Applies the chosen theme and color mode once either of them changed.
/// </summary>
public sealed class ThemeAndColorModeSettingsEffect : ISettingsEffect<SettingsSnapshot>
{
    private readonly IThemeManager _themeManager;

    public ThemeAndColorModeSettingsEffect(IThemeManager themeManager)
    {
        _themeManager = themeManager ?? throw new ArgumentNullException(nameof(themeManager));
    }

    public SettingsEffectId Id => SettingsEffectId.ThemeAndColorMode;

    public ValueTask ApplyAsync(SettingsSnapshot previous, SettingsSnapshot current, CancellationToken cancellationToken)
    {
        if (current.Differs(previous, nameof(SettingsModel.ThemeId), nameof(SettingsModel.ColorMode)))
        {
            // The theme manager marshals onto the UI thread itself.
            _themeManager.Apply(GetSelection(current));
        }

        return ValueTask.CompletedTask;
    }

    public static ThemeSelection GetSelection(SettingsSnapshot settings) => new(
        settings.Get(nameof(SettingsModel.ThemeId), ThemeSelection.Default.ThemeId),
        settings.Get(nameof(SettingsModel.ColorMode), ThemeSelection.Default.ColorMode));
}
