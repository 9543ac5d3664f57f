using System.Diagnostics;

namespace ZalnoRia.Core.Windows.Configuration;

public static class TraceConfiguration
{
    /// <summary>Writes Trace and Debug messages to "&lt;product&gt;.trace.log" in the temp folder from now on.</summary>
    public static void Register()
    {
        var file = Path.Combine(Path.GetTempPath(), AppStartupInfo.ProductName + ".trace.log");
        Trace.Listeners.Add(new TextWriterTraceListener(file));
        Trace.AutoFlush = true;
    }
}
