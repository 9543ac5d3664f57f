/*
 * Ids of the nine settings effects, the type of ISettingsEffect.Id.
 */
namespace FENDANIA.App.UI.Settings;

public enum SettingsEffectId
{
    ThemeAndColorMode,
    UiLanguage,
    AppListPresentation,
    DownloadAndInstallation,
    Logging,
    StartupRegistration,
    AutomaticUpdateTaskRegistration,
    WindowsIntegration,
    PersistedSettingsIntegration
}
