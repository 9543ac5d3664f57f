/*
 * The six settings categories, with AppearanceAndLanguage as the zero default.
 */
namespace FENDANIA.App.UI.Settings;

public enum SettingsCategory
{
    AppearanceAndLanguage,
    DownloadsAndInstallation,
    AppListsAndSources,
    UpdatesAndAutomation,
    System,
    DataAndDiagnostics
}
