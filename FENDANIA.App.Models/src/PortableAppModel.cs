using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media.Imaging;
using ZalnoRia.Core.WPF;
using ZalnoRia.Core.WPF.Helpers;
using ZalnoRia.Core.WPF.ViewModels;
using ZalnoRia.InstalledApps;
using ZalnoRia.InstalledApps.Models;
using ZalnoRia.Core;
using FENDANIA.Models.Shared;

namespace FENDANIA.App.Models;

/// <summary>
/// Portable Install Model that derives from <see cref="ObservableObject"/>
/// <para>Implements: <see cref="IUpdateSWInstaller"/></para>
/// <para>Implements: <see cref="ISWInstallerItem"/></para>
/// <para> Implements <see cref="ILocalApp"/></para>
/// <para>Implements: <see cref="IDisposable"/></para>
/// </summary>
public class PortableAppModel : ObservableObject, IUpdateSWInstaller, ISWInstallerItem, ILocalApp, IDisposable
{
  #region Fields (18)

  /// <summary>
  /// Gets value indicating portable
  /// </summary>
  [JsonIgnore]
  public bool IsPortable { get; } = true;

  private BitmapSource? _appIcon;
  private long _appSize;
  private LocalAppSettings? _appSettings;
  private string? _displayVersion;
  private FileVersionInfo? _executableVersionInfo;
  private string? _installExecutable;
  private string? _installLocation;
  private int _language;
  private string? _publisher;
  private bool _restartRequired;
  private bool _isChecked;
  private FENDANIA.Models.Shared.SWInstaller? _softwareInstaller;

  #endregion Fields

  #region Constructors (2)

  /// <summary>
  /// Default Constructor
  /// </summary>
  public PortableAppModel()
  {
    SWStatus = new();
  }

  /// <summary>
  /// Constructor
  /// </summary>
  /// <param name="appName">App Name</param>
  /// <param name="publisher">App Publisher</param>
  /// <param name="version">Version string</param>
  public PortableAppModel(string appName, string publisher, string version) : this()
  {
    // AppName is the stable key and DisplayName can change later; both start with the same value.
    AppName = DisplayName = appName;
    Publisher = publisher;
    DisplayVersion = version;
    // This constructor always assumes x86, whatever the real executable is.
    Platform = PlatformType.x86;
  }
  #endregion Constructors

  #region Properties (63)

  /// <summary>
  /// Gets or sets the application package information
  /// </summary>
  [JsonIgnore]
  public FENDANIA.Models.Shared.SWInstaller? SoftwareInstaller
  {
    get => _softwareInstaller;
    set
    {
      // These properties derive from SoftwareInstaller, so each one is raised here even though
      // only SoftwareInstaller changed.
      SetProperty(ref _softwareInstaller, value);

      OnPropertyChanged(nameof(AppPublisher));
      OnPropertyChanged(nameof(AppDisplayName));
      OnPropertyChanged(nameof(HasSoftwareInstaller));
      OnPropertyChanged(nameof(HasSoftwareInstallerError));
      OnPropertyChanged(nameof(SoftwareVisible));
      OnPropertyChanged(nameof(WebInstallerVisible));
      OnPropertyChanged(nameof(BetaVisible));
      OnPropertyChanged(nameof(HasDescription));
      OnPropertyChanged(nameof(HasDescriptionUrl));
      OnPropertyChanged(nameof(DescriptionUrlLinkVisible));
      OnPropertyChanged(nameof(DescriptionUrlTextVisible));

      //FENDANIA.Models.Shared or FENDANIA Service app info language
      SetLanguage();

      // HasSoftwareInstaller carries MemberNotNullWhen, which allows SoftwareInstaller to be used
      // below without a null check.
      if (HasSoftwareInstaller)
      {
        if (SoftwareInstaller.UseAppIconUrl)
          AppIcon = SoftwareInstaller.AppLogoUrl.ToImage();
        // Replacing DisplayVersion with the product version also resets DisplayVersionFull and
        // MatchVersion through its setter. If ExecutableVersionInfo is null, the version becomes
        // null.
        if (SoftwareInstaller.MatchOnProductVersion)
          DisplayVersion = ExecutableVersionInfo?.ProductVersion;
      }
    }
  }

  /// <summary>
  /// Gets the status message for the app, mainly used for submission.
  /// </summary>
  [JsonIgnore]
  public SWStatusModel SWStatus { get; }

  /// <summary>
  /// Gets or sets a value indicating if <see cref="SoftwareInstaller" /> property is not null and has values
  /// </summary>
  [JsonIgnore]
  [MemberNotNullWhen(true, nameof(SoftwareInstaller))]
  public bool HasSoftwareInstaller => SoftwareInstaller.HasSoftware();

  /// <summary>
  /// Gets or sets a value indicating if the <see cref="HasSoftwareInstaller" /> property is not null or has an error
  /// </summary>
  [JsonIgnore]
  [MemberNotNullWhen(true, nameof(SoftwareInstaller))]
  public bool HasSoftwareInstallerError => SoftwareInstaller.HasSoftware(true);

  /// <summary>
  /// Gets a value indicating if the value <see cref="HasSoftwareInstallerError"/> is true or false as a <see cref="Visibility"/>
  /// </summary>
  [JsonIgnore]
  public Visibility SoftwareVisible => HasSoftwareInstallerError.ToVisibility();

  /// <summary>
  /// Gets a value indicating if the value <see cref="FENDANIA.Models.Shared.SWInstaller.IsWebInstaller"/> is true or false as a <see cref="Visibility"/>
  /// </summary>
  [JsonIgnore]
  public Visibility WebInstallerVisible => (SoftwareInstaller?.IsWebInstaller ?? false).ToVisibility();
  
  /// <summary>
  /// Gets a value indicating if the value <see cref="FENDANIA.Models.Shared.SWInstaller.IsBeta"/> is true or false as a <see cref="Visibility"/>
  /// </summary>
  [JsonIgnore]
  public Visibility BetaVisible => (SoftwareInstaller?.IsBeta ?? false).ToVisibility();

  /// <summary>
  /// Gets a value indicating if the value <see cref="FENDANIA.Models.Shared.SWInstaller.Description"/> is NOT is null or white space
  /// </summary>
  [JsonIgnore]
  public bool HasDescription => !string.IsNullOrWhiteSpace(SoftwareInstaller?.Description);

  /// <summary>
  /// Gets a value indicating if the value <see cref="FENDANIA.Models.Shared.SWInstaller.DescriptionUrl"/> is NOT is null or white space
  /// </summary>
  [JsonIgnore]
  public bool HasDescriptionUrl => !string.IsNullOrWhiteSpace(SoftwareInstaller?.DescriptionUrl);

  /// <summary>
  /// Gets a value indicating if the value <see cref="FENDANIA.Models.Shared.SWInstaller.DescriptionUrl"/> is NOT is null or white space.
  /// <para>Visible when <see cref="HasDescriptionUrl"/> is true, otherwise collapsed</para>
  /// </summary>
  [JsonIgnore]
  public Visibility DescriptionUrlLinkVisible => !HasDescriptionUrl ? Visibility.Collapsed : Visibility.Visible;

  /// <summary>
  /// Gets a value indicating if the value <see cref="FENDANIA.Models.Shared.SWInstaller.DescriptionUrl"/> is NOT is null or white space.
  /// <para>Collapsed when <see cref="HasDescriptionUrl"/> is true, otherwise visible</para>
  /// </summary>
  [JsonIgnore]
  public Visibility DescriptionUrlTextVisible => HasDescriptionUrl ? Visibility.Collapsed : Visibility.Visible;

  /// <summary>
  /// Gets or sets the application name
  /// </summary>
  public string? AppName { get; set; }

  /// <summary>
  /// Gets the display name from the <see cref="SoftwareInstaller"/>, or <see cref="DisplayName"/> when not available
  /// </summary>
  [JsonIgnore]
  public string? AppDisplayName => SoftwareInstaller?.AppDisplayName ?? DisplayName;

  /// <summary>
  /// Gets or sets the Display Name for the application
  /// </summary>
  public string? DisplayName { get; set; }

  /// <summary>
  /// Gets or sets Publisher name for the application
  /// </summary>
  public string? Publisher
  {
    get => _publisher;
    set
    {
      SetProperty(ref _publisher, value);
      OnPropertyChanged(nameof(AppPublisher));
    }
  }

  /// <summary>
  /// Gets the Sharepoint Publisher Name.
  /// <para>It revert to <see cref="Publisher"/> if the <see cref="SoftwareInstaller"/> property is null or its display publisher is null</para>
  /// </summary>
  [JsonIgnore]
  public string? AppPublisher => SoftwareInstaller?.DisplayPublisher ?? Publisher;

  /// <summary>
  /// Gets or sets the install location
  /// </summary>
  public string? InstallLocation
  {
    get => _installLocation;
    set
    {
      SetProperty(ref _installLocation, value);
      OnPropertyChanged(nameof(InstallLocationVisible));
    }
  }

  /// <summary>
  /// Gets a value indicating if the <see cref="InstallLocation" /> is null or empty as a Visibility value
  /// </summary>
  public Visibility InstallLocationVisible => !string.IsNullOrEmpty(InstallLocation) ? Visibility.Visible : Visibility.Collapsed;

  /// <summary>
  /// Gets or sets the local executable to start the application
  /// </summary>
  public string? InstallExecutable
  {
    get => _installExecutable;
    set
    {
      // The early return keeps AppIconFileChangedSinceIconSet from being raised when the same path
      // is assigned again.
      if (_installExecutable == value) return;
      SetProperty(ref _installExecutable, value);
      AppIconFileChangedSinceIconSet = true;
      // InstallLocation always follows the executable's folder, so assigning InstallLocation
      // directly is overwritten by the next executable change.
      InstallLocation = _installExecutable.GetDirectoryPath();
    }
  }

  /// <summary>
  /// Gets the Version Info for <see cref="InstallExecutable"/>
  /// <para>Sets the DisplayName and Version in <see cref="ZalnoRia.InstalledApps.LocalAppExtensions.SetDisplayNameAndVersionFromExecutable{T}"/> using the <see cref="ExecutableVersionInfo"/> value</para>
  /// </summary>
  [JsonIgnore]
  public FileVersionInfo? ExecutableVersionInfo
  {
    // The version info is read from disk once and cached. Assigning InstallExecutable does not
    // clear the cache.
    get => _executableVersionInfo ??= InstallExecutable?.GetVersionInfo();
    set
    {
      _executableVersionInfo = value;
      // The setter passes whether the catalogue asks for product-version matching, so the version
      // is taken from the same field the SoftwareInstaller setter uses.
      this.SetDisplayNameAndVersionFromExecutable(HasSoftwareInstaller && SoftwareInstaller.MatchOnProductVersion);
      this.SetFileVersionInfo();
    }
  }

  /// <summary>
  /// Gets or sets the Version string. <seealso cref="DisplayVersionFull"/> The display version field
  /// </summary>
  public string? DisplayVersion
  {
    get => _displayVersion;
    set
    {
      SetProperty(ref _displayVersion, value);
      // DisplayVersionFull and MatchVersion are recomputed on every set, so any separate value
      // given to MatchVersion is lost when DisplayVersion is assigned.
      DisplayVersionFull = _displayVersion.ToVersion(true);
      MatchVersion = DisplayVersionFull;
      OnPropertyChanged(nameof(DisplayVersionFull));
      OnPropertyChanged(nameof(MatchVersion));
    }
  }

  /// <summary>
  /// Gets or sets a Version object from the <see cref="DisplayVersion"/> property
  /// </summary>
  [JsonIgnore]
  public Version? DisplayVersionFull { get; set; }

  /// <summary>
  /// Gets or sets the match version
  /// </summary>
  [JsonIgnore]
  public Version? MatchVersion { get; set; }

  /// <summary>
  /// Gets or sets the platform type
  /// </summary>
  public PlatformType Platform { get; set; }

  /// <summary>
  /// Gets a text value based on the <see cref="Platform"/> property value using the <see cref="TextExtensions.GetPlatformText"/> static method
  /// </summary>
  public string? PlatformText => TextExtensions.GetPlatformText(Platform);

  /// <summary>
  /// Gets or sets the application size
  /// </summary>
  public long AppSize
  {
    get => _appSize;
    set
    {
      // The early return skips reformatting the size text when the value is unchanged.
      if (_appSize == value) return;

      SetProperty(ref _appSize, value);
      AppSizeText = _appSize.ToFileSize();
      OnPropertyChanged(nameof(AppSizeText));
    }
  }

  /// <summary>
  /// Gets the <see cref="AppSize"/> as text value
  /// </summary>
  public string? AppSizeText { get; private set; }

  /// <summary>
  /// Gets or sets the comments
  /// </summary>
  public string? Comments { get; set; }

  /// <summary>
  /// Gets or sets the install date time
  /// </summary>
  public DateTime? InstallDateTime { get; set; }

  /// <summary>
  /// Gets or sets the language ID (LCID)
  /// </summary>
  public int Language
  {
    get => _language;
    set
    {
      SetProperty(ref _language, value);
      SetLanguage();
    }
  }

  /// <summary>
  /// This is called from both the Language and SoftwareInstaller setters, because AppDisplayLCID
  /// prefers the catalogue value over Language.
  /// </summary>
  private void SetLanguage()
  {
    OnPropertyChanged(nameof(AppDisplayLCID));
    // LCID 0 is language neutral and gives an empty name. An unknown LCID also gives an empty name
    // rather than null.
    LanguageName = AppDisplayLCID != 0 ? CultureHelper.GetCultureInfo(AppDisplayLCID)?.EnglishName ?? string.Empty : string.Empty;
    OnPropertyChanged(nameof(LanguageName));
  }

  /// <summary>
  /// Gets the LCID (Language Code) from the <see cref="SoftwareInstaller"/>, or <see cref="Language"/> when not available.
  /// <para>
  /// Language '0" is language neutral and gives no <see cref="LanguageName"/>.
  /// </para>
  /// </summary>
  [JsonIgnore]
  public int AppDisplayLCID => SoftwareInstaller?.DisplayLCID ?? Language;

  /// <summary>
  /// Gets the language name
  /// </summary>
  [JsonIgnore]
  public string? LanguageName { get; private set; }

  /// <summary>
  /// Gets or sets a value indicating if restart is required based on logging or events
  /// </summary>
  [JsonIgnore]
  public bool RestartRequired
  {
    get => _restartRequired;
    set
    {
      _restartRequired = value;
      // The next line writes through AppSettings, so settings must exist before the restart flag
      // is stored. The flag is kept in the local settings as well as on this model.
      if (AppSettings == null)
        this.GetOrAddAppSettings();
      AppSettings.RestartRequired = _restartRequired;
    }
  }

  /// <summary>
  /// Gets or sets a value indicating if the install is for the current user
  /// </summary>
  [JsonIgnore]
  public bool IsCurrentUser { get; set; }

  /// <summary>
  /// Gets or sets a value indicating if the install is MSI
  /// </summary>
  [JsonIgnore]
  public bool IsMsi { get; set; }
  
  /// <summary>
  /// Gets or sets an Image of the app logo
  /// </summary>
  [JsonIgnore]
  public BitmapSource? AppIcon
  {
    get => _appIcon;
    set => SetProperty(ref _appIcon, value);
  }

  /// <summary>
  /// Gets a value indicating if the <see cref="InstallExecutable"/> property was updated since <see cref="AppIcon" /> was set
  /// </summary>
  [JsonIgnore]
  public bool AppIconFileChangedSinceIconSet { get; private set; }

  /// <summary>
  /// Method to set the AppIcon Property based on the <see cref="InstallExecutable"/> property
  /// </summary>
  /// <param name="force">Force the update</param>
  public void SetAppIcon(bool force = false)
  {
    // When not forced, the icon is reloaded only after InstallExecutable has changed.
    if (force || AppIconFileChangedSinceIconSet)
    {
      try
      {
        // The image is created on the UI thread through WpfHelper.Invoke. A failure is traced and
        // the previous icon is kept.
        WpfHelper.Invoke(() => AppIcon = InstallExecutable?.GetImageFromIconFile(false));
      }
      catch (Exception exception)
      {
        Trace.TraceError(exception.ToString());
      }
    }
  }

  /// <summary>
  /// Gets a value indicating if an update is available
  /// </summary>
  [JsonIgnore]
  public bool IsUpdateAvailable => IsMinorUpdate || IsMajorUpdate;

  /// <summary>
  /// Gets a value indicating if the local app can be updated as
  /// </summary>
  [JsonIgnore]
  public bool CanUpdate => IsUpdateAvailable && !RestartRequired && !this.IsIgnored();

  /// <summary>
  /// Gets a value indicating is an update can happen with UI display
  /// </summary>
  [JsonIgnore]
  public bool CanUpdateSilent => false;

  /// <summary>
  /// Gets or sets a value indicating if this should be updated as a minor update
  /// </summary>
  [JsonIgnore]
  public bool IsMinorUpdate { get; set; }

  /// <summary>
  /// Gets or sets a value indicating if this should be updated as a major update
  /// </summary>
  [JsonIgnore]
  public bool IsMajorUpdate { get; set; }

  /// <summary>
  /// Gets the executable file name without the folder path
  /// </summary>
  [JsonIgnore]
  public string? InstallExecutableName => InstallExecutable.GetAfterLastString("\\");

  /// <summary>
  /// Gets the executable process name without extension for start process in the same folder as the executable
  /// </summary>
  [JsonIgnore]
  public string? InstallExecutableProcessName => InstallExecutableName.GetBeforeLastString(".");

  /// <summary>
  /// Gets a value indicating if the local installed version is up to date or needs updating
  /// </summary>
  [JsonIgnore]
  public bool IsUpToDate => !SoftwareInstaller?.AppVersionFull.IsNewer(DisplayVersionFull) ?? true;

  /// <summary>
  /// Gets the app settings that are local to this machine.  Sharepoint Settings are also stored with this file.
  /// <para>Defaults to an empty but non-null <see cref="IgnoreUpdate"/></para>
  /// </summary>
  [JsonIgnore]
  public IgnoreUpdate IgnoreUpdate => _appSettings?.IgnoreUpdate ?? new IgnoreUpdate();

  /// <summary>
  /// Gets a value to indicate the update status for this app is set to none
  /// </summary>
  [JsonIgnore]
  public bool IsIgnoreNone => IgnoreUpdate.IgnoreType == IgnoreVersionType.None;

  /// <summary>
  /// Gets a value to indicate the update status for this app is set to all
  /// </summary>
  [JsonIgnore]
  public bool IsIgnoreAll => IgnoreUpdate.IgnoreType == IgnoreVersionType.All;

  /// <summary>
  /// Gets a value to indicate the update status for this app is set to install betas and majors
  /// </summary>
  [JsonIgnore]
  public bool IsIgnoreBeta => IgnoreUpdate.IgnoreType == IgnoreVersionType.Beta;

  /// <summary>
  /// Gets a value to indicate the update status for this app is set to current
  /// </summary>
  [JsonIgnore]
  public bool IsIgnoreCurrent => IgnoreUpdate.IgnoreType == IgnoreVersionType.Current;

  /// <summary>
  /// Gets a value to indicate the update status for this app is set to install minors and betas only
  /// </summary>
  [JsonIgnore]
  public bool IsIgnoreMajor => IgnoreUpdate.IgnoreType == IgnoreVersionType.UntilNextMajor;

  /// <summary>
  /// Gets a value to indicate the update status for this app is set to install betas only
  /// </summary>
  [JsonIgnore]
  public bool IsIgnoreMinor => IgnoreUpdate.IgnoreType == IgnoreVersionType.UntilNextMinor;

  /// <summary>
  /// Gets a value indicating if a submitted uid is set in the app settings
  /// </summary>
  [JsonIgnore]
  public bool IsSubmitted => _appSettings?.SubmittedUid.IsNotEmpty() ?? false;

  /// <summary>
  /// Gets a value indicating if the app was submitted from here: the app settings hold the submission's time
  /// </summary>
  [JsonIgnore]
  public bool IsSubmittedByMe => IsSubmitted && _appSettings?.SubmittedTime is not null;

  /// <summary>
  /// Gets the key that identifies this row for its lifetime
  /// </summary>
  [JsonIgnore]
  public Guid AppKey { get; } = Guid.NewGuid();

  /// <summary>
  /// Gets or sets a value indicating if the row is selected
  /// </summary>
  [JsonIgnore]
  public bool IsChecked
  {
    get => _isChecked;
    set => SetProperty(ref _isChecked, value);
  }

  /// <summary>
  /// Gets or sets the service's update verdict, null when it gave none
  /// </summary>
  [JsonIgnore]
  public bool? UpdateVerdict { get; set; }

  /// <summary>
  /// Gets or sets the kind of update the service found
  /// </summary>
  [JsonIgnore]
  public FENDANIA.Models.Shared.UpdateKind UpdateKind { get; set; }

  /// <summary>
  /// Gets or sets a value indicating if a newer package supersedes the matched one
  /// </summary>
  [JsonIgnore]
  public bool UpdateSuperseded { get; set; }

  /// <summary>
  /// Gets or sets the app settings that are local to this machine.  Sharepoint Settings are also stored with this file.
  /// </summary>
  [JsonIgnore]
  public LocalAppSettings? AppSettings
  {
    get => _appSettings;
    set
    {
      SetProperty(ref _appSettings, value);
      RaiseAppSettingsChanged();
    }
  }

  /// <summary>
  /// Method to raise PropertyChanged for AppSettings
  /// </summary>
  public void RaiseAppSettingsChanged()
  {
    // These properties all read from AppSettings, so they are raised whenever the settings object
    // is replaced or changed.
    OnPropertyChanged(nameof(AppSettings));
    OnPropertyChanged(nameof(IgnoreUpdate));
    OnPropertyChanged(nameof(CanUpdate));
    OnPropertyChanged(nameof(IsSubmitted));
  }

  #endregion Properties

  #region Methods (1)

  /// <summary>
  /// Disposes of any disposables owned in this instance 
  /// If the owner owns this instance, the owner should dispose of the object
  /// </summary>
  public void Dispose()
  {
  }

  /// <summary>
  /// Format the display name and display version for debugging
  /// </summary>
  /// <returns>String</returns>
  public override string ToString()
  {
    return $"{AppDisplayName}{DisplayVersion}";
  }
  #endregion Methods
}
