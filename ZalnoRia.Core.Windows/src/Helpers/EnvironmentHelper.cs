/*
 * Compares the reported OS version against fixed thresholds once, at type initialization.
 */
namespace ZalnoRia.Core.Windows.Helpers;

public static class EnvironmentHelper
{
    public static bool IsWin7OrNewer { get; } = Environment.OSVersion.Version >= new Version("6.1");

    public static bool IsWin8OrNewer { get; } = Environment.OSVersion.Version >= new Version("6.2");
}
