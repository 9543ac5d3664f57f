/*
 * Two uint-backed modes for running a catalog installer: interactive or silent.
 */
namespace FENDANIA.PrivilegedOperations;

public enum CatalogInstallerInteraction : uint
{
    Interactive = 1,
    Silent = 2,
}
