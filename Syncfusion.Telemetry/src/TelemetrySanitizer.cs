/*
 * Reduces any text to a name of letters, digits, underscores, hyphens and dots, capped at 80
 * characters, returning Unknown when nothing usable remains.
 */
using System.Linq;

namespace Syncfusion.Telemetry
{
    internal static class TelemetrySanitizer
    {
        private const int MaxNameLength = 80;

        internal static string SafeName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "Unknown";

            var safe = new string(value.Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.').ToArray());
            if (safe.Length == 0) return "Unknown";

            // Truncation runs after filtering, so input keeping 90 allowed characters yields its
            // first 80.
            return safe.Length <= MaxNameLength
                ? safe
                : safe.Substring(0, MaxNameLength);
        }
    }
}
