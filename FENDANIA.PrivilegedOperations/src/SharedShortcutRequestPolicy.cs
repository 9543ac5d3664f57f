/*
 * Accepts a request only when it is a configure-shared-shortcut request with a well-formed choice
 * and every unrelated field is at its empty default. The result is a single bool, so a caller
 * learns that a request is malformed but not which field caused it.
 */
using System.Collections.Immutable;

namespace FENDANIA.PrivilegedOperations;

// Internal validate-only policy for shared-shortcut requests. It first proves the request
// carries the typed selector, then rejects every artifact, hash, destination, package,
// operation-specific, and raw-argument field.
internal static class SharedShortcutRequestPolicy
{
    public static bool HasValidShape(PrivilegedOperationRequest request)
    {
        if (request.OperationKind != PrivilegedOperationKind.ConfigureSharedShortcut)
        {
            return false;
        }

        var choice = request.SharedShortcut;
        // A missing choice, or one whose Target is not a defined enum member, such as an integer
        // cast outside the enum, fails here.
        if (choice is null || !choice.HasValidShape())
        {
            return false;
        }

        // Install scope must be User, and the hash must name the algorithm NONE with zero-length
        // bytes. A null hash does not match the property pattern, so it is rejected too.
        return request.PackageUid == Guid.Empty
            && request.InstallScope == FENDANIA.Models.Shared.InstallScopeType.User
            && request.RegisteredMaintenance is null
            && request.PortableRecipe is null
            && request.ProductRestart is null
            && request.OwnedTaskConfiguration is null
            && request.CatalogInstallerAuthorization is null
            && request.ProcessStop is null
            && request.UninstallEntryRemoval is null
            && request.Destination is null
            && request.NormalizedArguments.Count == 0
            && request.ArtifactPath.Length == 0
            && request.ApprovedArtifactRoot.Length == 0
            && request.ExpectedArtifactHash is { Algorithm: "NONE", Value.Length: 0 };
    }
}
