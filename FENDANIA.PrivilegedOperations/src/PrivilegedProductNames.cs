/*
 * Holds the product name and the host and coordinator executable names as constants;
 * CurrentProductName always returns the stable product name.
 */
namespace FENDANIA.PrivilegedOperations;

public static class PrivilegedProductNames
{
    public const string StableProductName = "QuickInstaller";
    public const string BetaProductName = "QuickInstaller Beta";
    public const string HostExecutableName = "QuickInstaller.PrivilegedOperationHost.exe";
    public const string CoordinatorExecutableName = "QuickInstaller.exe";

    public static string CurrentProductName
    {
        get
        {
            return StableProductName;
        }
    }
}
