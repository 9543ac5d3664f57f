/*
 * Builds the coordinator's per-user locations under AppVariables.AppUserLocalStorageFolder: its
 * log file, the client-updates folder and the snapshot root.
 */
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1.ClientUpdates;

namespace FENDANIA.ClientUpdate.Coordinator;

internal static class CoordinatorStoragePaths
{
    public static string GetDefaultLogPath()
    {
        return Path.Combine(
            AppVariables.AppUserLocalStorageFolder,
            "ClientUpdateCoordinator.log");
    }

    public static string GetClientUpdatesRoot()
    {
        return Path.Combine(
            AppVariables.AppUserLocalStorageFolder,
            "ClientUpdates");
    }

    /// <summary>
    /// Leaves the snapshot folder layout to ClientUpdateCoordinatorSnapshotAuthority, passing it
    /// only the base storage folder.
    /// </summary>
    public static string GetSnapshotRoot()
    {
        return ClientUpdateCoordinatorSnapshotAuthority.GetRoot(AppVariables.AppUserLocalStorageFolder);
    }
}
