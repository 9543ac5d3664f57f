namespace FENDANIA.App.UI.Diagnostics;

using System.Diagnostics;
using Microsoft.Extensions.Logging;
using FENDANIA.App.UI.Logging;

/// <summary>
/// Debug-level milestones stamped with the time elapsed since the process started; nothing is
/// written unless verbose logging is on.
/// </summary>
public static class StartupTrace
{
    private const string Category = "QI.StartupTrace";
    private static readonly DateTime ProcessStartUtc = GetProcessStartUtc();

    public static void Mark(string name, string detail)
    {
        if (!LogHelper.IsDebugEnabled)
        {
            return;
        }

        var elapsed = DateTime.UtcNow - ProcessStartUtc;
        LogHelper.LoggerFactory?.CreateLogger(Category).LogDebug(
            "{TraceName} +{ElapsedMilliseconds}ms {TraceDetail}",
            name,
            (long)elapsed.TotalMilliseconds,
            detail);
    }

    private static DateTime GetProcessStartUtc()
    {
        using var process = Process.GetCurrentProcess();
        return process.StartTime.ToUniversalTime();
    }
}
