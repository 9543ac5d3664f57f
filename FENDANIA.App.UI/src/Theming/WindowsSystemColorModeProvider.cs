/*
 * Reports whether Windows apps use light or dark mode by reading the current user's
 * personalization setting. It keeps that value current through SystemEvents.UserPreferenceChanged
 * and raises ColorModeChanged only when the mode actually differs from the stored one. Dispose
 * unhooks the static event handler, and a second call does nothing.
 */
using Microsoft.Win32;
using FENDANIA.App.Models;

namespace FENDANIA.App.UI.Theming;

internal sealed class WindowsSystemColorModeProvider : ISystemColorModeProvider, IDisposable
{
    private const string PersonalizeKey =
        @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    private bool _disposed;

    public WindowsSystemColorModeProvider()
    {
        EffectiveMode = ReadEffectiveMode();
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
    }

    public ThemeColorMode EffectiveMode { get; private set; }

    public event EventHandler? ColorModeChanged;

    private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        var updated = ReadEffectiveMode();

        if (updated == EffectiveMode)
            return;

        EffectiveMode = updated;
        ColorModeChanged?.Invoke(this, EventArgs.Empty);
    }

    private static ThemeColorMode ReadEffectiveMode()
    {
        using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);

        // A missing key, a missing value, a non-integer value or zero all yield Dark; only a
        // positive integer yields Light.
        return key?.GetValue("AppsUseLightTheme") is int value && value > 0
            ? ThemeColorMode.Light
            : ThemeColorMode.Dark;
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        _disposed = true;
    }
}
