using ZalnoRia.Core;
using FENDANIA.Models.Shared;
using ZalnoRia.InstalledApps.Models;

namespace FENDANIA.App.Models;

/// <summary>
/// Converter methods for Installed App objects
/// </summary>
public static class InstalledAppConverterExtensions
{
  #region Methods (2)

  #region Public methods (2)

  /// <summary>
  /// Converts a single <see cref="IInstalledApp"/> to an <see cref="AppSoftware"/> object
  /// </summary>
  /// <param name="item">IInstalledApp object</param>
  /// <returns>AppSoftware</returns>
  public static AppSoftware ToAppSoftware(this IInstalledApp item)
  {
    var appSoftware = new AppSoftware
    {
      AppName = item.AppName,
      AppDisplayName = item.DisplayName,
      AppDisplayVersion = item.DisplayVersion ?? string.Empty,
      AppExecDisplayVersion = item.AppExecVersion.ToStringX(),
      Platform = (InstallPlatformType)(short)(int)item.Platform,
      InstallKey = item.RegKey?.Name,
      Lcid = (short)item.Language,
      ExecPath = item.InstallExecutable?.GetRelativePath(item.InstallLocation ?? string.Empty),
      IsMsi = item.IsMsi,
      IsPortable = item.IsPortable,
      IsCurrentUser = item.IsCurrentUser,
      Publisher = item.Publisher,
    };

    return appSoftware;
  }

  /// <summary>
  /// Converts a list of <see cref="IInstalledApp"/> objects to a list of <see cref="AppSoftware"/> objects
  /// </summary>
  /// <param name="items">List of <see cref="IInstalledApp"/> objects</param>
  /// <returns>List of <see cref="AppSoftware"/> objects</returns>
  public static List<AppSoftware> ToAppSoftware(this IList<IInstalledApp> items)
  {
    // The list is sized up front for one result per input item, in the same order.
    var installList = new List<AppSoftware>(items.Count);

    foreach (IInstalledApp item in items)
      installList.Add(ToAppSoftware(item));

    return installList;
  }

  #endregion Public methods

  #endregion Methods
}
