using System;

namespace Syncfusion.Telemetry
{
    /// <summary>
    /// Names the hosting environment from DOTNET_ENVIRONMENT or ASPNETCORE_ENVIRONMENT; a process
    /// that sets neither counts as Production.
    /// </summary>
    internal static class TelemetryEnvironmentDetector
    {
        internal static string GetEnvironment()
        {
            var name = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT");
            if (string.IsNullOrWhiteSpace(name))
                name = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
            return string.IsNullOrWhiteSpace(name) ? "Production" : name.Trim();
        }
    }
}
