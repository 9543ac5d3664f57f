using System.Globalization;

namespace ZalnoRia.Core.WPF.Localization;

/// <summary>The program's texts by key, in the current language; a key with no text is returned as it is.</summary>
public static class Loc
{
    private static JsonLanguageProvider? _provider;

    /// <summary>Raised after the provider's culture changes, so screens can reload their texts.</summary>
    public static event EventHandler? LanguageChanged;

    public static void Init(JsonLanguageProvider provider)
    {
        if (_provider != null)
            _provider.CultureChanged -= OnCultureChanged;
        _provider = provider;
        provider.CultureChanged += OnCultureChanged;
    }

    public static string Get(string key) => _provider?.Get(key) ?? key;

    /// <summary>The text with the arguments put in its {0}, {1}… places.</summary>
    public static string Get(string key, params object?[] args)
        => string.Format(_provider?.CurrentCulture ?? CultureInfo.CurrentCulture, Get(key), args);

    private static void OnCultureChanged(object? sender, EventArgs e) => LanguageChanged?.Invoke(null, EventArgs.Empty);
}
