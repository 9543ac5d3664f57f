using ZalnoRia.InstalledApps.Models;
using System.Collections.Generic;
using System.Threading;

namespace ZalnoRia.InstalledApps.Services;

/// <summary>
/// Provides behavior for scanning a given folder hierarchy for applications and abstracting the results into <see cref="PortableApp"/> instances.
/// </summary>
public interface IPortableAppsRepository
{
    /// <summary>
    /// Gets or sets a list of relative paths (to the selected application directory) that will by skipped if encountered.
    /// </summary>
    /// <value>
    /// The excluded list.
    /// </value>
    List<string> ExcludedList { get; set; }

    /// <summary>
    /// Gets a list of relative paths (to the selected application directory) that should regardless of other rules.
    /// </summary>
    /// <value>
    /// The include list.
    /// </value>
    List<string> IncludeList { get; set; }

    /// <summary>
    /// List of app names that will be ignored if their "AppNameUpperCase" property matches any of these values
    /// </summary>
    List<string> BlackListAppNames { get; set; }

    /// <summary>
    /// <see langword="true"/> to bypass any portable app instances whose platform type is unknown or cannot be determined; otherwise, <see langword="false"/>.
    /// </summary>
    /// <value>
    /// <see langword="true"/> if unidentifiable platform types should be skipped; otherwise, <see langword="false" />.
    /// </value>
    bool SkipUnknownPlatform { get; set; }

    /// <summary>
    /// Scans for portable applications; scanAllSystem controls how broadly the scan reaches. The
    /// token allows a long scan to be cancelled.
    /// </summary>
    List<PortableApp> GetPortableApps(bool scanAllSystem, CancellationToken ct);

    /// <summary>
    /// Scans one folder. When verifyCanAdd is true, each candidate must pass the repository's add
    /// rules (exclude, include, blacklist and platform filters) before it is returned.
    /// </summary>
    List<PortableApp> GetPortableAppsFromFolder(string folderPath, bool verifyCanAdd = true, CancellationToken ct = default);

    /// <summary>
    /// Builds a single PortableApp from one executable path, optionally applying the same add
    /// checks as the folder scan.
    /// </summary>
    PortableApp GetPortableApp(
        string executablePath,
        bool verifyCanAdd);

    /// <summary>
    /// Restores IncludeList to the repository's own starting state.
    /// </summary>
    void ResetIncludedList();
}
