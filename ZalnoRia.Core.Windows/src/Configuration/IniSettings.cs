using System.Globalization;

namespace ZalnoRia.Core.Windows.Configuration;

/// <summary>Reads and writes "[section]" / "key=value" settings in an INI file; a missing file has no values.</summary>
public sealed class IniSettings(string settingsFile)
{
    public string SettingsFile { get; } = settingsFile;

    /// <summary>The value converted to T, or the default when the section, key or file is missing or the value doesn't convert.</summary>
    public T GetValue<T>(string section, string key, T defaultValue)
    {
        if (!File.Exists(SettingsFile))
            return defaultValue;

        var inSection = false;
        foreach (var rawLine in File.ReadLines(SettingsFile))
        {
            var line = rawLine.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
                inSection = line[1..^1].Trim().Equals(section, StringComparison.OrdinalIgnoreCase);
            else if (inSection && !line.StartsWith(';') && line.IndexOf('=') is var equals and > 0
                && line[..equals].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                return line[(equals + 1)..].Trim().ConvertTo(defaultValue);
        }

        return defaultValue;
    }

    /// <summary>
    /// Writes the values as "key=value" lines of the section, adding the section and the keys that are missing;
    /// a null value removes its key. Other lines stay as they are.
    /// </summary>
    public void SetValues(string section, IReadOnlyDictionary<string, object?> values)
    {
        var lines = File.Exists(SettingsFile) ? File.ReadAllLines(SettingsFile).ToList() : [];
        var pending = new Dictionary<string, object?>(values, StringComparer.OrdinalIgnoreCase);
        var inSection = false;
        var sectionEnd = -1;
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i].Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                inSection = line[1..^1].Trim().Equals(section, StringComparison.OrdinalIgnoreCase);
                if (inSection)
                    sectionEnd = i + 1;
                continue;
            }

            if (!inSection)
                continue;

            if (!line.StartsWith(';') && line.IndexOf('=') is var equals and > 0
                && pending.Remove(line[..equals].Trim(), out var value))
            {
                if (value is null)
                {
                    lines.RemoveAt(i--);
                    continue;
                }

                lines[i] = line[..equals].Trim() + "=" + Convert.ToString(value, CultureInfo.InvariantCulture);
            }

            // New keys go after the section's last non-blank line.
            if (line.Length > 0)
                sectionEnd = i + 1;
        }

        var added = pending.Where(entry => entry.Value is not null)
            .Select(entry => entry.Key + "=" + Convert.ToString(entry.Value, CultureInfo.InvariantCulture))
            .ToList();
        if (added.Count > 0)
        {
            if (sectionEnd < 0)
            {
                lines.Add($"[{section}]");
                sectionEnd = lines.Count;
            }

            lines.InsertRange(sectionEnd, added);
        }

        File.WriteAllLines(SettingsFile, lines);
    }
}
