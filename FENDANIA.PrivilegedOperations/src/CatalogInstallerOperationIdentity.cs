/*
 * Uint-backed choice of whether a catalog-installer operation installs or updates.
 */
namespace FENDANIA.PrivilegedOperations;

public enum CatalogInstallerOperationIdentity : uint
{
    Install = 1,
    Update = 2,
}
