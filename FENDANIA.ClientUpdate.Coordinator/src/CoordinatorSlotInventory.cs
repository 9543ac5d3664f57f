/*
 * Names the fixed set of files (assemblies, the executable, and its deps and runtimeconfig JSON)
 * that make up the coordinator slot.
 */
namespace FENDANIA.ClientUpdate.Coordinator;

internal static class CoordinatorSlotInventory
{
    /// <summary>
    /// Comparison is ordinal and ignores case, so "mimetypes.DLL" matches "MimeTypes.dll". Entries
    /// hold no folder, so a lookup matches only a bare file name, not a full path.
    /// </summary>
    public static readonly IReadOnlySet<string> FileNames = new HashSet<string>(
        [
            "ZalnoRia.Core.Common.dll",
            "Microsoft.AspNetCore.Http.Abstractions.dll",
            "Microsoft.AspNetCore.Http.Features.dll",
            "Microsoft.Extensions.DependencyInjection.Abstractions.dll",
            "Microsoft.Extensions.Logging.Abstractions.dll",
            "Microsoft.Extensions.Primitives.dll",
            "MimeTypes.dll",
            "QI.ClientUpdate.Contracts.dll",
            "QI.Models.Shared.dll",
            "QI.PrivilegedOperations.dll",
            "QuickInstaller.UpdateCoordinator.deps.json",
            "QuickInstaller.UpdateCoordinator.dll",
            "QuickInstaller.UpdateCoordinator.exe",
            "QuickInstaller.UpdateCoordinator.runtimeconfig.json",
            "WixToolset.Dtf.WindowsInstaller.dll"
        ],
        StringComparer.OrdinalIgnoreCase);
}
