using System.Diagnostics;

namespace ZalnoRia.Core.Windows.Native;

public enum RestartOptionsEnum
{
    Reboot
}

/// <summary>Ends the Windows session through the system's shutdown program.</summary>
public static class WinShutDown
{
    /// <summary>
    /// Starts the restart at once; with force, running programs are closed without asking them
    /// to save.
    /// </summary>
    public static void ShutdownWindows(RestartOptionsEnum option, bool force)
    {
        var arguments = option switch
        {
            RestartOptionsEnum.Reboot => "/r /t 0",
            _ => throw new ArgumentOutOfRangeException(nameof(option), option, null)
        };

        Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "shutdown.exe"),
            force ? arguments + " /f" : arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true
        })?.Dispose();
    }
}
