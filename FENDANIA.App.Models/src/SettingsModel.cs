/*
 * Combines the user's preferences and the service's client settings in one object, with
 * initializers supplying defaults for values a settings file lacks. Properties bound to views
 * raise PropertyChanged through ObservableObject. InstallsUseCache and the two MSIX switches also
 * raise their own events, but only when SetProperty reports a real change. Members marked
 * JsonIgnore are run-time state: computed folders, whether client settings arrived, and change
 * markers that are never written to the file. Nested classes keep each page's search and filters.
 */
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalnoRia.Core.Common.Json;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.Models;

namespace FENDANIA.App.Models;

/// <summary>
/// The user's settings and the service's client settings, shared by every page. The settings
/// file holds it as JSON; the Prev* values and SettingsChanged mark what the last save changed.
/// </summary>
public class SettingsModel : ObservableObject, IUserSettings
{
    /// <summary>
    /// Defaults: icons shown, installs use the cache, Store MSIX apps shown, system MSIX apps
    /// hidden.
    /// </summary>
    private bool _showAppIcons = true;
    private AppListDensity _listDensity;
    private bool _installsUseCache = true;
    private bool _showMsixStoreApps = true;
    private bool _showMsixSystemApps;

    /// <summary>
    /// Raised only after InstallsUseCache actually changes; writing the same value raises nothing.
    /// </summary>
    public event EventHandler? OnInstallsUseCacheChange;

    /// <summary>
    /// Both MSIX origin switches raise this one event, so a single listener can re-filter on
    /// either.
    /// </summary>
    public event EventHandler? OnMsixOriginFilterChanged;

    /// <summary>The QuickInstaller web service the client talks to.</summary>
    public Uri ServiceUrl { get; set; } = ClientBuildIdentity.DefaultServiceUrl;

    /// <summary>The settings the service sends (home and login pages, app-name rules).</summary>
    public ClientSettings ClientServerSettings { get; set; } = new();

    /// <summary>
    /// Not written to the file, so every load starts it false.
    /// </summary>
    [JsonIgnore]
    public bool GotClientSettings { get; set; }

    /// <summary>
    /// Starts as an empty instance, so a file that lacks this section still yields an object.
    /// </summary>
    public AppViewSettings AppViewSettings { get; set; } = new();

    public AppListDensity ListDensity
    {
        get => _listDensity;
        set => SetProperty(ref _listDensity, value);
    }

    public bool ShowAppIcons
    {
        get => _showAppIcons;
        set => SetProperty(ref _showAppIcons, value);
    }

    public bool InstallsUseCache
    {
        get => _installsUseCache;
        set
        {
            if (SetProperty(ref _installsUseCache, value))
            {
                OnInstallsUseCacheChange?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public bool ShowMsixStoreApps
    {
        get => _showMsixStoreApps;
        set
        {
            if (SetProperty(ref _showMsixStoreApps, value))
            {
                OnMsixOriginFilterChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public bool ShowMsixSystemApps
    {
        get => _showMsixSystemApps;
        set
        {
            if (SetProperty(ref _showMsixSystemApps, value))
            {
                OnMsixOriginFilterChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// The plain auto-properties from here on raise no change notification; code reading them sees
    /// new values, but bound views do not refresh by themselves.
    /// </summary>
    public string UserEmail { get; set; } = string.Empty;
    public bool NoSplash { get; set; }
    public bool KeepAdministratorAccessUntilQuickInstallerCloses { get; set; }
    public string ThemeId { get; set; } = BuiltInThemeIds.QuickInstaller;
    public bool? IsDarkMode { get; set; }
    public ThemeColorMode ColorMode { get; set; }
    public string UILanguage { get; set; } = string.Empty;
    public bool ScanOnStartup { get; set; } = true;
    public bool GetDirSizes { get; set; }
    public bool AutoSortAppsByUpdates { get; set; } = true;
    public bool AppsUpdatesAutoCheck { get; set; } = true;
    public bool SubmitShowDetails { get; set; }
    public bool IncludeBetas { get; set; }
    public int PreferredAppLanguage { get; set; }
    public bool Prefer32Bit { get; set; }
    public bool InstallAfterDownload { get; set; } = true;
    public bool DeleteAfterInstall { get; set; } = true;
    /// <summary>
    /// Computed under the user's local storage folder when the object is created; a saved path
    /// replaces it.
    /// </summary>
    public string DownloadLocation { get; set; } = Path.Combine(AppVariables.AppUserLocalStorageFolder, "Downloads");
    public bool CloseProcessBeforeInstall { get; set; } = true;
    public bool StartClosedProcess { get; set; } = true;
    public bool UpdateSilent { get; set; } = true;
    public bool UninstallSilent { get; set; }
    public bool CreateSystemRestorePoint { get; set; }
    public bool MinimizeOnInstall { get; set; }
    public bool ShowSimpleListView { get; set; }
    public bool ExpandSearchResults { get; set; }
    public bool MinimizeToTray { get; set; }
    public bool NotificationsPlaySound { get; set; } = true;
    public bool NotifyAfterAutomaticUpdates { get; set; } = true;
    public bool PortableScanOnStartup { get; set; } = true;
    public bool PortableUseCache { get; set; } = true;
    /// <summary>
    /// Empty text means the default folder, which ActualPortableAppsLocation supplies.
    /// </summary>
    public string PortableAppsLocation { get; set; } = string.Empty;
    public string PortableAppsExcludePaths { get; set; } = string.Empty;
    public string PortableAppsIncludePaths { get; set; } = string.Empty;
    public bool PortableCreateShortcutOnInstall { get; set; }
    public string PortableCreateShortcutLocation { get; set; } = string.Empty;
    public bool PortableDeleteToRecycleBin { get; set; } = true;
    public bool AppUpdateCheckEnabled { get; set; } = true;
    public bool AppUpdateInstallSilent { get; set; }
    public bool LogDisabled { get; set; }
    public bool LogIsVerbose { get; set; }
    public string LogLocation { get; set; } = string.Empty;
    public bool ShowAdvanced { get; set; }
    public bool IsDevMode { get; set; }
    public bool RunAsAdmin { get; set; }
    public bool RestartOnAppClose { get; set; }
    /// <summary>
    /// Null until a check time is stored.
    /// </summary>
    public DateTime? LastInstalledAppsUpdateCheck { get; set; }

    /// <summary>The portable apps folder chosen, else PortableApps in the user's local folder.</summary>
    [JsonIgnore]
    public string ActualPortableAppsLocation => string.IsNullOrWhiteSpace(PortableAppsLocation)
        ? Path.Combine(AppVariables.AppUserLocalStorageFolder, "PortableApps")
        : PortableAppsLocation;

    /// <summary>The login page's result as JSON (the login cookie), null when not logged in.</summary>
    public string? LoginCredentials { get; set; }

    /// <summary>The browser profile of the login page, so its cookies last between runs.</summary>
    [JsonIgnore]
    public string BrowserUserDataFolder => Path.Combine(AppVariables.AppUserLocalStorageFolder, "WebView2");

    /// <summary>
    /// Stores the cookie text as it is; GetLoginValue parses it as JSON only when read.
    /// </summary>
    public void SetLoginCookie(string cookie) => LoginCredentials = cookie;

    /// <summary>
    /// Parsed again on each call; null when no credentials are stored.
    /// </summary>
    public LoginValue? GetLoginValue() => LoginCredentials?.ReadJson<LoginValue>();

    /// <summary>
    /// Not saved, so this request is gone once the app closes.
    /// </summary>
    [JsonIgnore]
    public bool RestartWindowsOnAppClose { get; set; }

    [JsonIgnore]
    public bool SettingsChanged { get; set; }

    /// <summary>
    /// Nullable, so null can mean no earlier value was recorded.
    /// </summary>
    [JsonIgnore]
    public bool? PrevShowAppIcons { get; set; }

    [JsonIgnore]
    public bool? PrevGetDirSizes { get; set; }

    [JsonIgnore]
    public bool? PrevIncludeBetas { get; set; }
}

/// <summary>What each page showed last: the page, its filters and search.</summary>
public class AppViewSettings
{
    public int SelectedViewIndex { get; set; }
    public bool AppStartNextMinimized { get; set; }
    public string? LastExportFile { get; set; }
    /// <summary>
    /// Each page's settings start as empty instances, so a file without them still yields objects.
    /// </summary>
    public InstalledAppsViewSettings InstalledAppsSettings { get; set; } = new();
    public OnlineAppsViewSettings OnlineAppsSettings { get; set; } = new();
    public BrowseAppsViewSettings BrowseAppsSettings { get; set; } = new();
}

public class InstalledAppsViewSettings
{
    public string? SearchText { get; set; }
    public short FilterAppType { get; set; }
}

public class BrowseAppsViewSettings
{
    /// <summary>
    /// The browse search starts as empty text, while InstalledAppsViewSettings keeps a nullable
    /// one.
    /// </summary>
    public string SearchText { get; set; } = string.Empty;
    public int LicenseType { get; set; }
    public int SelectedCategoryFilter { get; set; }
    public int SelectedInstallTypeFilter { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    public List<int> SelectedCategories { get; set; } = [];
}

/// <summary>
/// Reuses the browse filters and adds an installed-state filter.
/// </summary>
public class OnlineAppsViewSettings : BrowseAppsViewSettings
{
    public int SelectedIsInstalledFilter { get; set; }
}
