/*
 * Immutable request for one privileged portable-package operation: package id, operation kind,
 * artifact path, expected artifact hash and install recipe.
 */
namespace FENDANIA.PrivilegedOperations;

public sealed record PrivilegedPortablePackageOperation(
    Guid PackageUid,
    PrivilegedOperationKind OperationKind,
    string ArtifactPath,
    Models.Shared.ArtifactHash ExpectedArtifactHash,
    PrivilegedPortablePackageRecipe Recipe);
