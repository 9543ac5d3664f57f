namespace ZalnoRia.Core.Common.InstallPackage;

public static class WindowsInstallerMaintenanceCommand
{
    /// <summary>
    /// The registered modify or repair command; for a Windows Installer product without one,
    /// msiexec's maintenance (/I) or repair (/fomus) command for its product code; else null.
    /// </summary>
    public static string? GetCommand(string? registeredPath, int windowsInstaller, string? productCode, bool repairCommand)
    {
        if (!string.IsNullOrWhiteSpace(registeredPath))
            return registeredPath;
        if (windowsInstaller != 1 || string.IsNullOrWhiteSpace(productCode))
            return null;

        return repairCommand ? $"MsiExec.exe /fomus {productCode}" : $"MsiExec.exe /I{productCode}";
    }
}

public static class WindowsInstallerQuietUninstall
{
    private static readonly string[] QuietSwitches = ["/q", "/qn", "/qb", "/qr", "/quiet", "/passive", "-q", "-qn", "-quiet", "-passive"];

    /// <summary>
    /// For the system msiexec removing a product (/X{…}), the registered arguments with the quiet
    /// switches added (none when one is already there); false for any other program or arguments.
    /// </summary>
    public static bool TryApply(string executable, IReadOnlyList<string> registeredArguments, out IEnumerable<string> adjustedArguments)
    {
        adjustedArguments = registeredArguments;
        var systemInstaller = Path.Combine(Environment.SystemDirectory, "msiexec.exe");
        if (!string.Equals(executable, systemInstaller, StringComparison.OrdinalIgnoreCase)
            || registeredArguments.Count == 0
            || !registeredArguments[0].StartsWith("/X{", StringComparison.OrdinalIgnoreCase))
            return false;

        if (!registeredArguments.Any(argument => QuietSwitches.Contains(argument, StringComparer.OrdinalIgnoreCase)))
            adjustedArguments = [.. registeredArguments, "/qn", "/norestart"];
        return true;
    }
}
