namespace ZalnoRia.Core.Windows.Processes;

/// <summary>
/// Process-name glob normalization/matching.
/// </summary>
public static class ProcessNamePattern
{
    /// <summary>
    /// Normalizes a configured pattern to the bare process name (Process.ProcessName, no extension).
    /// Accepts <c>name</c>, <c>name.exe</c>, quoted, with optional directory prefix, and
    /// leading/trailing <c>*</c> wildcards.
    /// Returns an empty string when nothing usable remains.
    /// </summary>
    public static string Normalize(string? pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern))
            return string.Empty;

        // Outer whitespace is trimmed before the quotes, so quoted text keeps any spaces inside
        // it.
        var value = pattern.Trim().Trim('"');

        // Strip any directory prefix.
        var slash = value.LastIndexOfAny(['\\', '/']);
        if (slash >= 0)
            value = value[(slash + 1)..];

        // Strip an extension (only when it has no wildcard).
        var dot = value.LastIndexOf('.');
        // dot > 0 keeps a name that starts with a dot, such as ".exe", unchanged; "app*.exe" loses
        // ".exe" but "app.*" is kept.
        if (dot > 0 && !value[dot..].Contains('*'))
            value = value[..dot];

        return value;
    }

    /// <summary>
    /// True if <paramref name="processName"/> (a bare process name, no extension) matches the
    /// configured <paramref name="pattern"/>: supports exact match and leading/trailing
    /// <c>*</c> wildcards (e.g. <c>bitdef*</c>, <c>*gui</c>).
    /// </summary>
    public static bool Matches(string? pattern, string processName)
    {
        if (string.IsNullOrWhiteSpace(processName))
            return false;

        var p = Normalize(pattern);
        // A bare "*" is rejected so that a blank wildcard cannot match every process.
        if (p.Length == 0 || p == "*")
            return false;

        // Trailing wildcard: "bitdef*" matches bitdefender, …
        if (p.EndsWith('*'))
            return processName.StartsWith(p.TrimEnd('*'), StringComparison.OrdinalIgnoreCase);

        // Leading wildcard: "*gui" matches controlgui, …
        if (p.StartsWith('*'))
            return processName.EndsWith(p.TrimStart('*'), StringComparison.OrdinalIgnoreCase);

        // Patterns like "a*b" fall through to here and only match the literal name.
        return processName.Equals(p, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True if the normalized pattern contains a wildcard and therefore needs enumeration.</summary>
    public static bool IsWildcard(string? pattern) => Normalize(pattern).Contains('*');
}
