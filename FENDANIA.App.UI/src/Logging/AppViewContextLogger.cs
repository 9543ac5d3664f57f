/*
 * Wraps another logger so every entry carries a label naming the app view it came from, built from
 * a view model type name. The plain text message gets a "[label] " prefix. Structured state gains
 * an AppViewContext property, and its {OriginalFormat} template gets a matching placeholder. Log
 * swaps the caller's state for a ContextualLogState and passes that state's Format as the
 * formatter. Scopes and enabled checks go straight to the inner logger unchanged.
 */
using Microsoft.Extensions.Logging;

namespace FENDANIA.App.UI.Logging;

internal sealed class AppViewContextLogger : ILogger
{
    private readonly ILogger _logger;
    private readonly string _context;

    private AppViewContextLogger(ILogger logger, string context)
    {
        _logger = logger;
        _context = context;
    }

    /// <summary>
    /// A null logger yields null, so optional loggers pass through without a null check at the call
    /// site. The label comes from TItem's simple type name.
    /// </summary>
    public static ILogger? Create<TItem>(ILogger? logger)
    {
        if (logger is null) return null;

        return new AppViewContextLogger(logger, GetContextName(typeof(TItem).Name));
    }

    public IDisposable? BeginScope<TState>(TState state)
        where TState : notnull
    {
        return _logger.BeginScope(state);
    }

    public bool IsEnabled(LogLevel logLevel)
    {
        return _logger.IsEnabled(logLevel);
    }

    public void Log<TState>(
        LogLevel logLevel,
        EventId eventId,
        TState state,
        Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        var contextual = new ContextualLogState<TState>(_context, state, formatter);
        // The lambda ignores the caller's formatter argument slot and calls Format, which still
        // runs the original formatter on the original state before prefixing the label.
        _logger.Log(logLevel, eventId, contextual, exception, (value, loggedException) => value.Format(loggedException));
    }

    /// <summary>
    /// Worked examples: "InstalledAppViewModel" becomes "Installed Apps", "SWPackageViewModel"
    /// becomes "Browse Apps", and any other name is used unchanged.
    /// </summary>
    private static string GetContextName(string itemTypeName)
    {
        if (itemTypeName.EndsWith("AppViewModel", StringComparison.Ordinal))
        {
            return itemTypeName[..^"AppViewModel".Length] + " Apps";
        }

        return itemTypeName == "SWPackageViewModel"
            ? "Browse Apps"
            : itemTypeName;
    }

    /// <summary>
    /// Presents the caller's key/value pairs in their original order, followed by one extra
    /// AppViewContext pair, so structured sinks see the label as a property.
    /// </summary>
    private sealed class ContextualLogState<TState> : IReadOnlyList<KeyValuePair<string, object?>>
    {
        private const string OriginalFormatKey = "{OriginalFormat}";

        private readonly string _context;
        private readonly TState _state;
        private readonly Func<TState, Exception?, string> _formatter;
        private readonly IReadOnlyList<KeyValuePair<string, object?>>? _structuredState;
        private readonly int _originalFormatIndex;

        public ContextualLogState(
            string context,
            TState state,
            Func<TState, Exception?, string> formatter)
        {
            _context = context;
            _state = state;
            _formatter = formatter;
            // State that is not a key/value list gives null here, and the list then holds only the
            // AppViewContext pair.
            _structuredState = state as IReadOnlyList<KeyValuePair<string, object?>>;
            _originalFormatIndex = FindOriginalFormatIndex(_structuredState);
        }

        public int Count => (_structuredState?.Count ?? 0) + 1;

        public KeyValuePair<string, object?> this[int index]
        {
            get
            {
                var structuredCount = _structuredState?.Count ?? 0;

                if (index < structuredCount)
                {
                    var entry = _structuredState![index];
                    // The doubled braces produce a literal placeholder, so a template "Installed
                    // {Count}" becomes "[{AppViewContext:l}] Installed {Count}". Only the pair at
                    // the found index is rewritten.
                    return index == _originalFormatIndex
                        ? new KeyValuePair<string, object?>(
                            OriginalFormatKey,
                            $"[{{AppViewContext:l}}] {entry.Value}")
                        : entry;
                }

                // The label pair always sits last, at the index equal to the wrapped list's count.
                if (index == structuredCount)
                {
                    return new KeyValuePair<string, object?>("AppViewContext", _context);
                }

                throw new ArgumentOutOfRangeException(nameof(index));
            }
        }

        public string Format(Exception? exception)
        {
            return $"[{_context}] {_formatter(_state, exception)}";
        }

        public IEnumerator<KeyValuePair<string, object?>> GetEnumerator()
        {
            for (var i = 0; i < Count; i++)
            {
                yield return this[i];
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private static int FindOriginalFormatIndex(
            IReadOnlyList<KeyValuePair<string, object?>>? structuredState)
        {
            // -1 matches no index the indexer rewrites, so the state's pairs are returned as they
            // are. When several pairs share the key, only the first is used.
            if (structuredState is null) return -1;

            for (var i = 0; i < structuredState.Count; i++)
            {
                if (structuredState[i].Key == OriginalFormatKey)
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
