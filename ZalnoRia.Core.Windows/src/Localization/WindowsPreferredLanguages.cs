#if WINDOWS
using Microsoft.Win32;

namespace ZalnoRia.Core.Windows.Localization;

/// <summary>
/// Reads the per-user language list Windows shows and orders in
/// <b>Settings ▸ Time &amp; language ▸ Language &amp; region</b>.
/// </summary>
/// <remarks>
/// <para>
/// Windows keeps this list under <c>HKEY_CURRENT_USER\Control Panel\International\User Profile</c> as a multi-string
/// (REG_MULTI_SZ) named <c>Languages</c> in BCP-47 tags. It is read straight out of the registry. A missing key / value
/// simply means the user has not explicitly configured anything, and an empty list is returned.
/// </para>
/// </remarks>
public static class WindowsPreferredLanguages
{
    /// <summary>The per-user registry key the OS stores the ordered preferred-language list under.</summary>
    private const string KeyPath = @"Control Panel\International\User Profile";

    /// <summary>The multi-string value holding the ordered list of BCP-47 language tags.</summary>
    private const string ValueName = "Languages";

    /// <summary>
    /// Returns the current user's configured language list verbatim, in its order-of-preference, as BCP-47 tags
    /// (e.g. <c>"de-DE"</c>, <c>"en-US"</c>). Returns an empty list when the key/value does not exist (i.e. the user
    /// never configured a preferred-language list) or cannot be read.
    /// </summary>
    public static IReadOnlyList<string> Get()
    {
        try
        {
            using RegistryKey? key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(KeyPath);

            return key?.GetValue(ValueName) is string[] languages
                ? languages
                : [];
        }
        catch (Exception)
        {
            // Unreadable hive / ACL / corrupt value: report "nothing configured" rather than throwing.
            return [];
        }
    }
}
#endif
