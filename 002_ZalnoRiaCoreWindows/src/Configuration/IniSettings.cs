namespace ZalnoRia.Core.Windows.Configuration;

/// <summary>Reads "[section]" / "key=value" settings from an INI file; a missing file has no values.</summary>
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
}
