/*
 * Evaluates privileged host availability for the running process under a product root, which
 * defaults to ClientProductCodeRoot.Current, and overrides the result for portable builds.
 */
using FENDANIA.App.Models;
using FENDANIA.PrivilegedOperations;

namespace FENDANIA.App.UI.Services;

/// <summary>
/// Evaluates only the process in which it is called.
/// </summary>
public sealed class CurrentProcessPrivilegedHostAvailabilityService : IPrivilegedHostAvailabilityService
{
    private readonly string productRoot;

    public CurrentProcessPrivilegedHostAvailabilityService(string productRoot) => this.productRoot = productRoot;

    public CurrentProcessPrivilegedHostAvailabilityService()
        : this(ClientProductCodeRoot.Current) { }

    public PrivilegedHostAvailabilityResult Evaluate()
    {
        var result = PrivilegedHostAvailability.EvaluateCurrentProcess(productRoot);
        // In a portable build, a result that supports InstallCatalogUpdate is replaced by one with
        // a false first value and UnsupportedPortableLayout status; all other results pass through
        // unchanged.
        return ClientBuildIdentity.IsPortable && result.SupportsOperation(PrivilegedOperationKind.InstallCatalogUpdate)
            ? new PrivilegedHostAvailabilityResult(
                false,
                PrivilegedHostAvailabilityStatus.UnsupportedPortableLayout,
                "Portable supports catalog installer operations only.")
            : result;
    }
}
