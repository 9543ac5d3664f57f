using FENDANIA.App.Models;
using ZalnoRia.Core.WPF.Helpers;
using ZalnoRia.Core.WPF.Localization;

namespace FENDANIA.App.UI.Settings;

/// <summary>
/// Switches the texts to the chosen language once it changed; an empty or unknown choice falls
/// back as at start (the Windows display language, else English).
/// </summary>
public sealed class UiLanguageSettingsEffect : ISettingsEffect<SettingsSnapshot>
{
    private readonly JsonLanguageProvider _languageProvider;

    public UiLanguageSettingsEffect(JsonLanguageProvider languageProvider)
    {
        _languageProvider = languageProvider ?? throw new ArgumentNullException(nameof(languageProvider));
    }

    public SettingsEffectId Id => SettingsEffectId.UiLanguage;

    public ValueTask ApplyAsync(SettingsSnapshot previous, SettingsSnapshot current, CancellationToken cancellationToken)
    {
        if (current.Differs(previous, nameof(SettingsModel.UILanguage)))
        {
            var culture = _languageProvider.ResolveInitialCulture(current.Get(nameof(SettingsModel.UILanguage), string.Empty));
            // Loc.LanguageChanged handlers update the views, so the culture is set on the UI thread.
            WpfHelper.Invoke(() => _languageProvider.CurrentCulture = culture);
        }

        return ValueTask.CompletedTask;
    }
}
