using ZalnoRia.InstalledApps;

namespace FENDANIA.App.Models;

/// <summary>
/// Local machine settings for Apps affected by ignore updates options, and run restart required
/// <para>Use standard FENDANIA.Models.JsonFileSerializer object to serialize/deserialize a file</para>
/// </summary>
public class LocalAppSettings
{
  #region Fields (1)

  /// <summary>
  /// One lock shared by every caller, whichever list is passed, so lookups and adds on different
  /// lists also wait on each other.
  /// </summary>
  private static readonly object _lockGetAppSettings = new();

  #endregion Fields

  #region Constructors (2)

  /// <summary>
  /// Default Constructor
  /// </summary>
  public LocalAppSettings()
  {
    // IgnoreUpdate starts non-null, so readers after construction do not need a null check, unless
    // it is later set to null.
    IgnoreUpdate = new IgnoreUpdate();
  }

  /// <summary>
  /// Constructor for specified Local App
  /// </summary>
  /// <param name="install">App as IUpdateSWInstaller</param>
  public LocalAppSettings(IUpdateSWInstaller install)
  {
    // These seven fields form the identity key that GetOrAddAppSettings matches on. IsBeta and the
    // runtime state are not part of it.
    AppName = install.AppName;
    Publisher = install.Publisher;
    Platform = install.Platform;
    Language = install.Language;
    IsPortable = install.IsPortable;
    IsCurrentUser = install.IsCurrentUser;
    IsMsi = install.IsMsi;
    IgnoreUpdate = new IgnoreUpdate();
  }

  #endregion Constructors
  
  #region Properties (12)

  /// <summary>
  /// Gets or sets the submitted uid for the app version update with data sent to FENDANIA Service
  /// </summary>
  public Guid SubmittedUid { get; set; } = Guid.Empty;

  /// <summary>
  /// Gets or sets the app name. Not display name as display name can change.
  /// </summary>
  public string? AppName { get; set; }

  /// <summary>
  /// Gets or sets the app publisher
  /// </summary>
  public string? Publisher { get; set; }

  /// <summary>
  /// Gets or sets the app Platform type
  /// </summary>
  public PlatformType Platform { get; set; }

  /// <summary>
  /// Gets or sets the app Language
  /// </summary>
  public int Language { get; set; }

  /// <summary>
  /// Gets or sets a value indicating if a portable application
  /// </summary>
  public bool IsPortable { get; set; }

  /// <summary>
  /// Gets or sets a value indicating if a beta application
  /// </summary>
  public bool IsBeta { get; set; }

  /// <summary>
  /// Gets or sets a value indicating if MSI. Null for portable application..
  /// </summary>
  public bool? IsMsi { get; set; }

  /// <summary>
  /// Gets or sets a value indicating if current user installed. Portable app only.
  /// </summary>
  public bool IsCurrentUser { get; set; }

  /// <summary>
  /// Gets or sets the app ignore update. Cleared when new installed version != ignored version and ignore not set to all
  /// </summary>
  public IgnoreUpdate? IgnoreUpdate { get; set; }

  /// <summary>
  /// Gets or sets the last updated date time.
  /// For debugging only.
  /// </summary>
  public DateTime? LastUpdated { get; set; }

  /// <summary>
  /// Gets or sets the last submitted time.
  /// For debugging only.
  /// </summary>
  public DateTime? SubmittedTime { get; set; }

  /// <summary>
  /// Gets or sets a value indicating if restart required
  /// </summary>
  public bool RestartRequired { get; set; }

  #endregion Properties

  #region Methods (1)

  /// <summary>
  /// Lock object method to returns app settings from Json or add and return new AppSettings.
  /// Pass in the deserialized JsonList, or it will be created and returned.
  /// <para>Settings are added to list</para>
  /// </summary>
  /// <param name="list">List of LocalAppSettings</param>
  /// <param name="install">App as <see cref="IUpdateSWInstaller"/></param>
  /// <returns>LocalAppSettings</returns>
  public static LocalAppSettings GetOrAddAppSettings(List<LocalAppSettings> list, IUpdateSWInstaller install)
  {
    // The find-then-add runs as one step, so two concurrent callers for the same app cannot both
    // add an entry. This holds only when every add to the list goes through this method.
    lock (_lockGetAppSettings)
    {
      list ??= [];
      // All seven key fields must be equal. IsMsi is compared as a nullable, so null only matches
      // null. If the key changes, existing saved entries stop matching and a duplicate is added.
      var appSettings = list.FirstOrDefault(x => x.AppName == install.AppName && x.Platform == install.Platform && x.Publisher == install.Publisher && x.Language == install.Language && x.IsPortable == install.IsPortable && x.IsCurrentUser == install.IsCurrentUser && x.IsMsi == install.IsMsi);
      if (appSettings == null)
      {
        // The new entry is added to the list and returned as the same reference, so later edits to
        // the returned settings show up in the list.
        appSettings = new(install);
        list.Add(appSettings);
      }

      return appSettings;
    }
  } 
  #endregion Methods
}
