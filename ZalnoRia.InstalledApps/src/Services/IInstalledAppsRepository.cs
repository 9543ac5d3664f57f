using ZalnoRia.InstalledApps.Models;
using System.Collections.Generic;
using System.Threading;

namespace ZalnoRia.InstalledApps.Services;

/// <summary>
/// Provides access to the currently installed applications on the host system.
/// </summary>
public interface IInstalledAppsRepository
{
    /// <summary>
    /// Gets the list of all installed applications.
    /// </summary>
    /// <param name="filter">Optional multi-select filter determining which <see cref="IInstalledApp"/> entries are returned.</param>
    /// <param name="currentApps">The optional list of <see cref="IInstalledApp"/> instances known to be in use.</param>
    /// <returns>A list of installed apps, or null if unable to retrieve any.</returns>
    List<IInstalledApp> GetInstalledPrograms(InstalledAppFilterOptions filter = InstalledAppFilterOptions.Applications, IEnumerable<IInstalledApp>? currentApps = null, CancellationToken ct = default);

    /// <summary>
    /// Attempts to locate a silent replacement for <paramref name="installedApp"/> using registry/app-path metadata.
    /// </summary>
    /// <param name="installedApp">Installed application to resolve (must not be <see langword="null"/>).</param>
    /// <param name="preferredVersion">Optional version hint.</param>
    /// <returns>
    /// Structured silent-rebind result carrying the matched registry key when unique,
    /// or diagnostics when the request resolves to not-found or ambiguous outcomes.
    /// </returns>
    RegistryKeyRebindResult FindReplacementRegKey(IInstalledApp installedApp, string? preferredVersion);

    /// <summary>
    /// Service exposing the App Paths cache that this repository uses for path metadata.
    /// </summary>
    IAppPathsService AppPathsService { get; }

    /// <summary>
    /// List of app names that will be ignored if found in any uninstall subkeys
    /// </summary>
    List<string> BlackListAppNames { get; set; }
}
