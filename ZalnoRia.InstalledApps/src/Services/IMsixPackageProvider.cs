using ZalnoRia.InstalledApps.Models;
using System.Collections.Generic;

namespace ZalnoRia.InstalledApps.Services;

/// <summary>
/// Abstraction over OS MSIX/AppX package enumeration.
/// Enables unit testing by allowing a fake implementation to be injected.
/// </summary>
public interface IMsixPackageProvider
{
    /// <summary>
    /// Enumerates all MSIX/AppX packages installed on the system.
    /// </summary>
    IEnumerable<MsixPackageInfo> GetPackages();
}
