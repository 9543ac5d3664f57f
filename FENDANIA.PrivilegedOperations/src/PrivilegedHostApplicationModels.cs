/*
 * Handoff purposes for the privileged host and the operation kinds recorded for audit.
 */
namespace FENDANIA.PrivilegedOperations;

public enum PrivilegedHostHandoffPurpose
{
    SessionTransfer,
    ElevatedLaunch
}

public enum PrivilegedOperationAuditKind
{
    /// <summary>
    /// Unknown is 0, the default value. These members have implicit numbers, so inserting one
    /// shifts every later value.
    /// </summary>
    Unknown,
    ApplyCatalogInstaller,
    InstallMsixMachine,
    ApplyProductUpdate,
    UninstallPackage,
    UninstallMsixMachine,
    ModifyPackage,
    RepairPackage,
    ApplyPortablePackage,
    RemovePortablePackage,
    ConfigureOwnedTasks,
    PruneRetiredHosts,
    StopElevatedProcesses,
    RemoveUninstallEntry,
    CreateSystemRestorePoint,
    ConfigureSharedShortcut
}
