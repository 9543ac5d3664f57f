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
}
