/*
 * Kebab-case string ids for the fifteen settings sections; each value is its constant's name in
 * lower case with hyphens. Because they are const, the values are copied into referencing
 * assemblies at compile time, so changing a string means rebuilding them.
 */
namespace FENDANIA.App.UI.Settings;

public static class SettingsSectionAnchors
{
    public const string Appearance = "appearance";
    public const string LanguageAndTranslations = "language-and-translations";
    public const string Downloads = "downloads";
    public const string InstallationBehavior = "installation-behavior";
    public const string NewAppDefaults = "new-app-defaults";
    public const string InstalledApps = "installed-apps";
    public const string PortableApps = "portable-apps";
    public const string SourceDefaults = "source-defaults";
    public const string ApplicationUpdates = "application-updates";
    /// <summary>
    /// Same string as SettingsSettingAnchors.ScheduledUpdates, so only the class it is read from
    /// tells this section from that setting.
    /// </summary>
    public const string ScheduledUpdates = "scheduled-updates";
    public const string ApplicationBehavior = "application-behavior";
    public const string WindowsIntegration = "windows-integration";
    public const string DataAndMaintenance = "data-and-maintenance";
    public const string LoggingAndDiagnostics = "logging-and-diagnostics";
    public const string KeyboardReference = "keyboard-reference";
}
