using System.Security.Principal;

namespace FENDANIA.PrivilegedOperations
{
    /// <summary>
    /// Service-owned caller-admission policy.
    /// Callers receive no evidence sink, diagnostic provider, or extension contract from this policy.
    /// </summary>
    public sealed record PrivilegedHostAdmissionPolicy(
        PrivilegedProductIdentity ExpectedProductIdentity,
        // Service-owned canonical root; portable callers must resolve beneath code\<SemanticVersion>.
        string CanonicalProductRoot,
        string ExpectedSignerThumbprint,
        int ExpectedInteractiveSessionId,
        bool RequiresProtectedCode = true,
        PrivilegedOperationKind? UnprotectedCodeAllowedOperation = null,
        bool AllowsUnsignedCatalogInstallerCaller = false)
    {
        /// <summary>
        /// Exact FileVersionInfo value that a portable caller executable must expose.
        /// The network-free isolated setup witness uses the release version component
        /// of this field; production callers must never expose or derive it.
        /// </summary>
        public string RequiredPortableCallerVersion { get; init; }
    }
}
