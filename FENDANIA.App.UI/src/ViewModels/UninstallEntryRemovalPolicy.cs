/*
 * Allows elevated removal only for registry key paths that sit directly beneath one of the two
 * machine-wide Uninstall roots, matched case-insensitively.
 */
namespace FENDANIA.App.UI.ViewModels;

internal static class UninstallEntryRemovalPolicy
{
    private static readonly string[] MachineUninstallRoots =
    {
        @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\",
        @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\"
    };

    public static bool IsElevatedRemovalAllowed(string? keyName)
    {
        if (keyName is null)
        {
            return false;
        }

        foreach (string root in MachineUninstallRoots)
        {
            if (keyName.Length <= root.Length || !keyName.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Any further backslash means a nested key: the root plus "App" passes, while the root
            // plus "App\Sub" fails.
            return keyName.IndexOf('\\', root.Length) < 0;
        }

        return false;
    }
}
