using Microsoft.Win32;

namespace ZalnoRia.Core.Windows.Registry;

public static class RegistryKeyExtensions
{
    /// <summary>
    /// Opens a key given by its full path ("HKEY_LOCAL_MACHINE\Software\…" or "HKLM\Software\…") in
    /// the given view, with an optional subkey appended. Null when the hive is unknown or the key
    /// doesn't exist.
    /// </summary>
    public static RegistryKey? OpenRegKey(this string path, bool writable, RegistryView view, string sub = "")
    {
        var separator = path.IndexOf('\\');
        var hiveName = separator < 0 ? path : path[..separator];
        RegistryHive? hive = hiveName.ToUpperInvariant() switch
        {
            "HKEY_LOCAL_MACHINE" or "HKLM" => RegistryHive.LocalMachine,
            "HKEY_CURRENT_USER" or "HKCU" => RegistryHive.CurrentUser,
            "HKEY_CLASSES_ROOT" or "HKCR" => RegistryHive.ClassesRoot,
            "HKEY_USERS" or "HKU" => RegistryHive.Users,
            "HKEY_CURRENT_CONFIG" or "HKCC" => RegistryHive.CurrentConfig,
            _ => null,
        };
        if (hive is null)
            return null;

        var subKey = separator < 0 ? string.Empty : path[(separator + 1)..].Trim('\\');
        if (!string.IsNullOrEmpty(sub))
            subKey = subKey.Length == 0 ? sub : subKey + "\\" + sub.Trim('\\');

        var baseKey = RegistryKey.OpenBaseKey(hive.Value, view);
        if (subKey.Length == 0)
            return baseKey;

        using (baseKey)
            return baseKey.OpenSubKey(subKey, writable);
    }

    /// <summary>The hive the key lives in, from the start of its name.</summary>
    public static RegistryHive GetRegHive(this RegistryKey key)
        => key.Name[..(key.Name.IndexOf('\\') is var end and >= 0 ? end : key.Name.Length)].ToUpperInvariant() switch
        {
            "HKEY_CURRENT_USER" => RegistryHive.CurrentUser,
            "HKEY_CLASSES_ROOT" => RegistryHive.ClassesRoot,
            "HKEY_USERS" => RegistryHive.Users,
            "HKEY_CURRENT_CONFIG" => RegistryHive.CurrentConfig,
            _ => RegistryHive.LocalMachine,
        };

    /// <summary>The same key opened again (null when it is gone), e.g. to get write access.</summary>
    public static RegistryKey? ReOpenKey(this RegistryKey key, bool writable) => key.Name.OpenRegKey(writable, key.View);

    /// <summary>The key one level up, or null at a hive's root.</summary>
    public static RegistryKey? GetParentKey(this RegistryKey key, bool writable)
        => key.Name.LastIndexOf('\\') is var end and > 0 ? key.Name[..end].OpenRegKey(writable, key.View) : null;

    /// <summary>The value as text (a multi-string joined by ';'), or the default when there is none.</summary>
    public static string? GetString(this RegistryKey? key, string name, string? defaultValue = null)
        => key?.GetValue(name) switch
        {
            null => defaultValue,
            string[] lines => string.Join(";", lines),
            var value => value.ToString(),
        };

    /// <summary>The value as a whole number (a DWORD, or text holding one), or the default.</summary>
    public static int GetInt(this RegistryKey? key, string name, int defaultValue = 0)
        => key?.GetValue(name) switch
        {
            int number => number,
            long number => (int)number,
            var value => value.ToInt(defaultValue),
        };

    public static void CloseKey(this RegistryKey? key) => key?.Close();

    /// <summary>
    /// A new T whose writable properties take the key's values of the same name, converted to
    /// their types; values that don't convert are passed over, and so are empty ones when asked.
    /// </summary>
    public static T CopyRegistryValues<T>(this RegistryKey key, bool skipEmptyValues) where T : new()
    {
        var result = new T();
        var properties = typeof(T).GetProperties().Where(property => property.CanWrite && property.GetIndexParameters().Length == 0)
            .ToDictionary(property => property.Name, StringComparer.OrdinalIgnoreCase);
        foreach (var name in key.GetValueNames())
        {
            var value = key.GetValue(name);
            if (!properties.TryGetValue(name, out var property) || (skipEmptyValues && string.IsNullOrEmpty(value?.ToString())))
                continue;

            try
            {
                property.SetValue(result, Conversion.GetValue(property.PropertyType, value is string[] lines ? string.Join(";", lines) : value));
            }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException or ArgumentException or NotSupportedException)
            {
                System.Diagnostics.Trace.WriteLine($"Registry value {key.Name}\\{name} doesn't fit {property.Name}: {ex.Message}");
            }
        }

        return result;
    }
}
