namespace FENDANIA.App.UI.Diagnostics;

using System.Text;
using Microsoft.Extensions.Logging;
using FENDANIA.App.UI.Logging;

/// <summary>Areas whose performance trace can be told apart in the log.</summary>
public enum PerformanceChannel
{
    /// <summary>Per-row adapters that turn app rows into batch work items.</summary>
    Adapters,
}

/// <summary>
/// Debug-level performance trace points written to the application log, one category per channel;
/// nothing is written unless verbose logging is on.
/// </summary>
public static class PerformanceDiagnostics
{
    private const string CategoryPrefix = "QI.Performance.";

    public static void TraceDebug(PerformanceChannel channel, string name, string detail)
    {
        if (!LogHelper.IsDebugEnabled)
        {
            return;
        }

        LogHelper.LoggerFactory?.CreateLogger(CategoryPrefix + channel)
            .LogDebug("{TraceName} {TraceDetail}", name, detail);
    }

    /// <summary>
    /// Escapes text for a quoted trace value: backslash and quote are escaped and control
    /// characters written as \uXXXX, so one value never spans lines or closes its quotes early.
    /// </summary>
    public static string EscapeTraceText(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var escaped = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            switch (c)
            {
                case '\\':
                    escaped.Append(@"\\");
                    break;
                case '"':
                    escaped.Append("\\\"");
                    break;
                default:
                    if (char.IsControl(c))
                    {
                        escaped.Append("\\u").Append(((int)c).ToString("x4", System.Globalization.CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        escaped.Append(c);
                    }
                    break;
            }
        }

        return escaped.ToString();
    }
}
