namespace FENDANIA.App.Models;

/// <summary>Slim preference surface used by the app; sensitive values and SQLite policies are not exposed.</summary>
public interface IUserSettings
{
	/// <summary>
	/// The user's email address, stored as a plain preference.
	/// </summary>
	string UserEmail { get; set; }

	/// <summary>
	/// Skips the splash screen on start.
	/// </summary>
	bool NoSplash { get; set; }

	/// <summary>Retain the bounded administrator token until this QuickInstaller instance quits.</summary>
	bool KeepAdministratorAccessUntilQuickInstallerCloses { get; set; }

	/// <summary>User's explicit theme choice: a manifest theme id
	/// (<see cref="BuiltInThemeIds"/> or an assets/themes/user/ theme id;
	/// ADR-19, rh-41.12.4). Empty means "not chosen yet". The runtime switches
	/// in React.Shell.Services.ThemeService.LoadTheme when changed.</summary>
	string ThemeId { get; set; }

	/// <summary>Legacy: the user's light/dark choice before ADR-19/rh-41.12.4
	/// replaced it with theme packages. No longer read (a migration imports a
	/// usable value into ThemeId and clears it) and no longer written;
	/// retained only so existing settings files may still deserialize it.</summary>
	bool? IsDarkMode { get; set; }

	/// <summary>
	/// The language of the user interface.
	/// </summary>
	string UILanguage { get; set; }

	bool InstallsUseCache { get; set; }
	bool ScanOnStartup { get; set; }
	bool GetDirSizes { get; set; }
	bool ShowMsixStoreApps { get; set; }
	bool ShowMsixSystemApps { get; set; }
	bool AutoSortAppsByUpdates { get; set; }
	bool AppsUpdatesAutoCheck { get; set; }
	bool SubmitShowDetails { get; set; }
	bool IncludeBetas { get; set; }
	/// <summary>
	/// Stored as an integer code.
	/// </summary>
	int PreferredAppLanguage { get; set; }
	bool InstallAfterDownload { get; set; }
	bool DeleteAfterInstall { get; set; }
	/// <summary>
	/// Folder where installers are downloaded.
	/// </summary>
	string DownloadLocation { get; set; }
	bool CloseProcessBeforeInstall { get; set; }
	bool StartClosedProcess { get; set; }
	bool UpdateSilent { get; set; }
	bool UninstallSilent { get; set; }
	bool CreateSystemRestorePoint { get; set; }
	bool MinimizeOnInstall { get; set; }
	bool ShowAppIcons { get; set; }
	bool ShowSimpleListView { get; set; }
	bool ExpandSearchResults { get; set; }
	bool MinimizeToTray { get; set; }
	bool NotificationsPlaySound { get; set; }
	bool NotifyAfterAutomaticUpdates { get; set; }
	bool PortableScanOnStartup { get; set; }
	bool PortableUseCache { get; set; }
	/// <summary>
	/// Root folder that is searched for portable apps.
	/// </summary>
	string PortableAppsLocation { get; set; }
	/// <summary>
	/// Paths left out of the portable scan.
	/// </summary>
	string PortableAppsExcludePaths { get; set; }
	string PortableAppsIncludePaths { get; set; }
	bool PortableCreateShortcutOnInstall { get; set; }
	string PortableCreateShortcutLocation { get; set; }
	bool PortableDeleteToRecycleBin { get; set; }
	bool AppUpdateCheckEnabled { get; set; }
	bool AppUpdateInstallSilent { get; set; }
	/// <summary>
	/// Turns logging off.
	/// </summary>
	bool LogDisabled { get; set; }
	bool LogIsVerbose { get; set; }
	string LogLocation { get; set; }
	bool ShowAdvanced { get; set; }
}
