/*
 * Operation kinds, product channels, package intents and wire failures for the privileged
 * protocol.
 */
namespace FENDANIA.PrivilegedOperations;

/// <summary>Exported protocol values remain stable; never reorder existing members.</summary>
public enum PrivilegedOperationKind
{
    /// <summary>
    /// Numbers are explicit, so declaration order does not set wire values. 10 and 11 are unused,
    /// and new kinds need numbers not yet taken.
    /// </summary>
    InstallCatalogUpdate = 1,
    InstallMsixMachine = 2,
    ApplyProductUpdate = 3,
    UninstallPackage = 4,
    UninstallMsixMachine = 5,
    ModifyPackage = 6,
    RepairPackage = 7,
    ApplyPortablePackage = 8,
    RemovePortablePackage = 9,
    ConfigureOwnedTasks = 12,
    StopOwnedProcesses = 13,
    RemoveUninstallEntry = 14,
    CreateSystemRestorePoint = 15,
    ConfigureSharedShortcut = 16,
    InstallInternetApplicationWingetBatch = 17
}

public enum PrivilegedProductChannel
{
    Stable,
    Beta
}

public enum PackageOperationIntent
{
    Install,
    Update,
    Remove
}

public enum PrivilegedWireFailure
{
    /// <summary>
    /// Truncated starts at 1, so 0 names no failure.
    /// </summary>
    Truncated = 1,
    Oversized,
    Malformed,
    UnsupportedVersion
}
