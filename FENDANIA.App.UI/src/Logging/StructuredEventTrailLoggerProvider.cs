using System.Collections.ObjectModel;
using System.Globalization;
using Microsoft.Extensions.Logging;

namespace FENDANIA.App.UI.Logging;

/// <summary>
/// Adds one redacted entry per log event to the recent structured event trail: the message
/// template, the exception type, and the event's properties with only numbers, flags, enums, ids
/// and durations kept as values (text, which may name users, paths or addresses, is redacted).
/// </summary>
public sealed class StructuredEventTrailLoggerProvider(
    RecentStructuredEventTrail trail,
    Func<LogLevel> minimumLevel,
    Func<bool> isDisabled) : ILoggerProvider
{
    /// <summary>
    /// Microsoft.Extensions.Logging puts the message template into structured state under this key.
    /// </summary>
    private const string OriginalFormatKey = "{OriginalFormat}";
    private const string Redacted = "[redacted]";
    private readonly RecentStructuredEventTrail _trail = trail;
    private readonly Func<LogLevel> _minimumLevel = minimumLevel;
    private readonly Func<bool> _isDisabled = isDisabled;

    public ILogger CreateLogger(string categoryName) => new TrailLogger(this, categoryName);

    public void Dispose()
    {
    }

    private sealed class TrailLogger(StructuredEventTrailLoggerProvider owner, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// The delegates are read on each call, so changes to the level or the disabled flag apply
        /// to loggers that already exist.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) =>
            logLevel != LogLevel.None && !owner._isDisabled() && logLevel >= owner._minimumLevel();

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }
            // Stays empty when the state is not a key/value list.
            string template = string.Empty;
            // Duplicate keys keep the last value.
            var properties = new Dictionary<string, string>(StringComparer.Ordinal);
            if (state is IEnumerable<KeyValuePair<string, object?>> values)
            {
                foreach (var (key, value) in values)
                {
                    if (key == OriginalFormatKey)
                    {
                        template = value as string ?? string.Empty;
                    }
                    else
                    {
                        // Arm order matters. An enum's GetTypeCode reports its underlying integral
                        // type, so without the earlier arm it would be written as a number rather
                        // than a name. TypeCode SByte through Decimal covers the integral and
                        // floating types. Char, DateTime, strings and all other values are
                        // redacted.
                        properties[key] = value switch
                        {
                            null => string.Empty,
                            bool or Enum or Guid or TimeSpan => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty,
                            IConvertible number when number.GetTypeCode() is >= TypeCode.SByte and <= TypeCode.Decimal => number.ToString(CultureInfo.InvariantCulture),
                            _ => Redacted,
                        };
                    }
                }
            }
            // The formatter is never called, so no rendered message, which would hold the property
            // values, is stored.
            owner._trail.Add(new StructuredEventTrailEntry(
                DateTimeOffset.UtcNow,
                category,
                logLevel,
                eventId,
                template,
                new ReadOnlyDictionary<string, string>(properties),
                exception?.GetType().FullName));
        }
    }
}
