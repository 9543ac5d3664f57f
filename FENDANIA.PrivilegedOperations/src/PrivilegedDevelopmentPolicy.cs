/*
 * A constant policy flag whose value referencing code takes when it is built.
 */
namespace FENDANIA.PrivilegedOperations;

public static class PrivilegedDevelopmentPolicy
{
    public const bool AllowsUnsignedCatalogInstallerCaller = false;
}
