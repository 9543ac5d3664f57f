using ZalnoRia.Core;
using ZalnoRia.Core.Common.InstallPackage;
using ZalnoRia.Core.Windows.Configuration;

namespace ZalnoRia.InstalledApps;

/// <summary>
/// Extension methods for portable app detection in ZalnoRia.InstalledApps.
/// </summary>
public static class PortableAppExtensions
{
  /// <summary>
  /// Determines whether the specified file can be registered as a portable (non-installer) application.
  /// </summary>
  /// <remarks>An executable cannot run as a portable application if it is the current executable, is named 'setup.exe', or is recognized as an installer package.</remarks>
  /// <param name="exeFile">The path to the executable file to evaluate. Cannot be null.</param>
  /// <returns>true if the file can be registered as a portable application; otherwise, false.</returns>
  public static bool CanAddFile(this string exeFile)
  {
    // no portable package for start up exe
    string fileName = exeFile.GetFileName(false);
    // Comparing only the file name means a copy of this executable in any folder is also rejected.
    if (fileName.EqualsX(AppStartupInfo.ExecutableName))
    {
      return false;
    }
    // no setup packages in portable list
    if (fileName.EndsWithX("setup.exe", false))
    {
      // The suffix check also rejects names like "mysetup.exe", not only an exact "setup.exe".
      return false;
    }
    // no install packages in the portable list
    InstallPackageInfo ipInfo = new(exeFile, false);
    // Only files that InstallPackageInfo classifies as Empty, meaning no installer type was found,
    // are allowed through.
    if (ipInfo.InstallPackageType == InstallPackageType.Empty)
    {
      return true;
    }
    return false;
  }
}
