/*
 * Hands product-update authorization to the authorizer on the validation context and returns an
 * invalid result when none is configured or it returns null.
 */
using System.Security.Cryptography;

namespace FENDANIA.PrivilegedOperations;

internal static class PrivilegedProductUpdatePolicy
{
    public static PrivilegedValidationResult Authorize(
        string artifactPath,
        PrivilegedValidationContext context) =>
        context.ProductUpdateAuthorizer?.Authorize(artifactPath)
        ?? Invalid("No product-update authorizer is configured.");

    private static PrivilegedValidationResult Invalid(string error)
        => new(false, error);
}
