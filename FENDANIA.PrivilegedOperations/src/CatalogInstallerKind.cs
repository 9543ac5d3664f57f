/*
 * Uint-backed catalog installer kinds, executable or MSI, numbered from one.
 */
namespace FENDANIA.PrivilegedOperations;

public enum CatalogInstallerKind : uint
{
    Executable = 1,
    Msi = 2,
}
