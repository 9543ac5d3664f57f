/*
 * Kebab-case string ids for 51 individual settings; each value is its constant's name in lower
 * case with hyphens between words. Related settings sit together in runs that share a prefix, such
 * as the installed-apps, portable-apps and scheduled groups. Because they are const strings, the
 * values are copied into referencing assemblies at compile time, so changing one means rebuilding
 * those assemblies.
 */
namespace FENDANIA.App.UI.Settings;

public static class SettingsSettingAnchors
{
    public const string UserEmail = "user-email";
    public const string SplashScreen = "splash-screen";
    public const string AdministratorAccess = "administrator-access";
    /// <summary>
    /// Theme, ColorMode and UiLanguage are separate anchors, while SettingsEffectId groups the
    /// first two under the single ThemeAndColorMode effect.
    /// </summary>
    public const string Theme = "theme";
    public const string ColorMode = "color-mode";
    public const string UiLanguage = "ui-language";
    /// <summary>
    /// This run shares the prefix installed-apps, which is also the exact value of
    /// SettingsSectionAnchors.InstalledApps.
    /// </summary>
    public const string InstalledAppsCache = "installed-apps-cache";
    public const string InstalledAppsStartupScan = "installed-apps-startup-scan";
    public const string InstalledAppsDirectorySizes = "installed-apps-directory-sizes";
    public const string MicrosoftStoreApps = "microsoft-store-apps";
    public const string SystemApps = "system-apps";
    public const string ListDensity = "list-density";
    public const string ShowAppIcons = "show-app-icons";
    public const string DescriptionTooltips = "description-tooltips";
    public const string SearchDescriptions = "search-descriptions";
    public const string SortByUpdates = "sort-by-updates";
    /// <summary>
    /// This id begins with download, not downloads, so the value of
    /// SettingsSectionAnchors.Downloads is not a prefix of it.
    /// </summary>
    public const string DownloadLocation = "download-location";
    public const string InstallAfterDownload = "install-after-download";
    public const string DeleteAfterInstall = "delete-after-install";
    public const string CloseProcessBeforeInstall = "close-process-before-install";
    public const string RestartClosedProcess = "restart-closed-process";
    public const string SilentUpdate = "silent-update";
    public const string SilentUninstall = "silent-uninstall";
    public const string CreateSystemRestorePoint = "create-system-restore-point";
    public const string MinimizeDuringInstall = "minimize-during-install";
    public const string IncludeBetaVersions = "include-beta-versions";
    public const string PreferredInstallerLanguage = "preferred-installer-language";
    /// <summary>
    /// The portable-apps run begins with the value of SettingsSectionAnchors.PortableApps, and
    /// portable-apps-shortcut is itself a prefix of portable-apps-shortcut-location, so prefix
    /// matching would hit both.
    /// </summary>
    public const string PortableAppsLocation = "portable-apps-location";
    public const string PortableAppsCache = "portable-apps-cache";
    public const string PortableAppsStartupScan = "portable-apps-startup-scan";
    public const string PortableAppsIncludePaths = "portable-apps-include-paths";
    public const string PortableAppsExcludePaths = "portable-apps-exclude-paths";
    public const string PortableAppsShortcut = "portable-apps-shortcut";
    public const string PortableAppsShortcutLocation = "portable-apps-shortcut-location";
    public const string AutomaticUpdateSelection = "automatic-update-selection";
    public const string AutomaticUpdateChecks = "automatic-update-checks";
    /// <summary>
    /// Starts with application-update, not application-updates, so the value of
    /// SettingsSectionAnchors.ApplicationUpdates is not a prefix of it.
    /// </summary>
    public const string ApplicationUpdateChecks = "application-update-checks";
    public const string SilentApplicationUpdates = "silent-application-updates";
    /// <summary>
    /// Equal to SettingsSectionAnchors.ScheduledUpdates, so the string alone cannot tell this
    /// setting from that section; it is also not a prefix of scheduled-update-days.
    /// </summary>
    public const string ScheduledUpdates = "scheduled-updates";
    public const string ScheduledPrivilegedAuthorization = "scheduled-privileged-authorization";
    public const string ScheduledUpdateDays = "scheduled-update-days";
    public const string ScheduledUpdateTime = "scheduled-update-time";
    public const string StartWithWindows = "start-with-windows";
    public const string MinimizeToTray = "minimize-to-tray";
    public const string NotificationDelivery = "notification-delivery";
    public const string NotificationSounds = "notification-sounds";
    public const string DiagnosticSharing = "diagnostic-sharing";
    public const string Logging = "logging";
    public const string VerboseLogging = "verbose-logging";
    public const string LogLocation = "log-location";
    public const string AdvancedSettings = "advanced-settings";
}
