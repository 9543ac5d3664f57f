namespace FENDANIA.PrivilegedOperations;

// Single-use store for catalog-installer authorization ids.
public interface ICatalogInstallerAuthorizationReplayCache
{
    /// <summary>
    /// Returns whether the id may be used now; each id is meant for single use before expiry.
    /// </summary>
    bool TryUse(Guid authorizationId, DateTimeOffset nowUtc, DateTimeOffset expiresAtUtc);
}
