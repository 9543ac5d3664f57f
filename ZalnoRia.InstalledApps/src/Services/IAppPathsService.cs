using ZalnoRia.InstalledApps.Models;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace ZalnoRia.InstalledApps.Services
{
    /// <summary>
    /// Defines execution priority for App Paths discovery refreshes.
    /// </summary>
    public enum AppPathsRefreshPriority
    {
        /// <summary>
        /// Prioritizes startup-critical pipeline performance (low-specification optimization).
        /// </summary>
        Ordinary = 0,

        /// <summary>
        /// Enables full background analysis for detailed metadata and stability validation.
        /// </summary>
        Background = 1
    }

    /// <summary>
    /// Defines minimal contract for App Paths cache/refresh operations.
    /// </summary>
    public interface IAppPathsService : IDisposable
    {
        /// <summary>
        /// Raised when cached App Paths data changes.
        /// </summary>
        event EventHandler? AppPathsDirty;

        /// <summary>
        /// Gets or sets App Paths cache file name.
        /// </summary>
        string CacheFileName { get; set; }

        /// <summary>
        /// Loads cache from file and returns true when cache path is present.
        /// </summary>
        /// <returns>True when cached data was loaded; otherwise false.</returns>
        bool GetCache();

        /// <summary>
        /// Gets in-memory App Paths collection (cached first, then built when required).
        /// </summary>
        /// <returns>Cached or newly built App Paths collection.</returns>
        AppPathCollection GetAppPathsList();

        /// <summary>
        /// Queues a background rebuild of App Paths data.
        /// </summary>
        /// <param name="priority">Task execution priority (Default is StartupCritical).</param>
        /// <returns>Task representing queued background operation.</returns>
        Task RefreshAppPathsAsync(AppPathsRefreshPriority priority = AppPathsRefreshPriority.Ordinary);

        /// <summary>
        /// Gets currently cached App Paths collection snapshot.
        /// </summary>
        AppPathCollection AppPathsList { get; }
    }
}
