using System.ComponentModel;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalnoRia.Core;

/// <summary>Converts values, mostly text read from settings and files, to other types.</summary>
public static class Conversion
{
    /// <summary>
    /// Converts the value to the type (nullable types take their underlying type); text goes
    /// through the type's converter, other values through IConvertible. Throws when it can't.
    /// </summary>
    public static object? GetValue(Type type, object? value, CultureInfo? culture = null)
    {
        culture ??= CultureInfo.InvariantCulture;
        var target = Nullable.GetUnderlyingType(type) ?? type;
        if (value == null || (value is string s && s.Length == 0 && target != typeof(string)))
            return type.IsValueType && target == type ? Activator.CreateInstance(type) : null;

        if (target.IsInstanceOfType(value))
            return value;

        if (target.IsEnum)
            return value is string text ? Enum.Parse(target, text, true) : Enum.ToObject(target, value);

        if (value is string str)
            return TypeDescriptor.GetConverter(target).ConvertFromString(null, culture, str);

        return value is IConvertible
            ? Convert.ChangeType(value, target, culture)
            : TypeDescriptor.GetConverter(target).ConvertFrom(null, culture, value);
    }

    /// <summary>The text converted to T, or the default when the text is empty or doesn't convert.</summary>
    public static T ConvertTo<T>(this string? value, T defaultValue)
    {
        if (string.IsNullOrEmpty(value))
            return defaultValue;

        try
        {
            return GetValue(typeof(T), value) is T result ? result : defaultValue;
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or InvalidCastException or OverflowException or NotSupportedException)
        {
            return defaultValue;
        }
    }

    /// <summary>The value as a whole number, or the default when it isn't one.</summary>
    public static int ToInt(this object? value, int defaultValue = 0)
        => int.TryParse(value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : defaultValue;

    /// <summary>True for "true", "yes", "y", "on" and non-zero numbers, in any case; false otherwise.</summary>
    public static bool ToBool(this string? text)
    {
        var value = text?.Trim();
        return value?.ToLowerInvariant() is "true" or "yes" or "y" or "on" || (int.TryParse(value, out var number) && number != 0);
    }

    /// <summary>
    /// A date as Windows writes it in the registry ("20240131") or in an ISO, invariant or local
    /// form; null when it isn't one.
    /// </summary>
    public static DateTime? UniversalParseDate(this string? text)
    {
        var value = text?.Trim();
        if (string.IsNullOrEmpty(value))
            return null;

        if (DateTime.TryParseExact(value, ["yyyyMMdd", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            || DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
            || DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out date))
            return date;

        return null;
    }

    /// <summary>The text, trimmed, with the version found in it.</summary>
    public static string? GetVersion(this string? text, out Version? version)
    {
        version = text.ToVersion();
        return text?.Trim();
    }

    /// <summary>The registry's DWORD Version value: major in the top byte, minor in the next, build in the low word; null for 0.</summary>
    public static Version? RegDwordIntegerVersionParse(this int value)
        => value == 0 ? null : new Version((value >> 24) & 0xFF, (value >> 16) & 0xFF, value & 0xFFFF);

    public static string? ToStringX(this object? value, string? defaultValue = null)
        => value?.ToString() ?? defaultValue;

    /// <summary>The first dotted version in the text ("Tool 2.5.1 setup" gives "2.5.1"), or null.</summary>
    public static string? GetVersionInString(this string? text)
        => text is null ? null : Regex.Match(text, @"\d+(\.\d+){1,3}") is { Success: true } match ? match.Value : null;

    /// <summary>
    /// The first version found in the text ("Setup 2.5.1" gives 2.5.1; a lone number gives n.0), or
    /// null. A full version has all four parts, the missing ones set to 0.
    /// </summary>
    public static Version? ToVersion(this string? text, bool getFullVersion = false)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        var match = Regex.Match(text, @"\d+(\.\d+){1,3}");
        if (!match.Success)
            match = Regex.Match(text.Trim(), @"^\d+$");

        if (!match.Success)
            return null;

        var parts = match.Value.Split('.');
        if (parts.Length == 1)
            parts = [parts[0], "0"];

        if (!Version.TryParse(string.Join('.', parts), out var version))
            return null;

        return getFullVersion ? version.GetFullVersion() : version;
    }

    /// <summary>The version with all four parts, missing ones set to 0, so 1.2 equals 1.2.0.0.</summary>
    public static Version? GetFullVersion(this Version? version)
        => version is null ? null : new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));

    /// <summary>"0x409" for 1033.</summary>
    public static string ToHex(this int value) => $"0x{value:x}";

    /// <summary>True when there is no version or every part of it is zero.</summary>
    public static bool IsEmpty([NotNullWhen(false)] this Version? version)
        => version == null || (version.Major <= 0 && version.Minor <= 0 && version.Build <= 0 && version.Revision <= 0);

    public static string ToDateAndTimeMillisecString(this DateTime time)
        => time.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

    /// <summary>Seconds since 1970-01-01 UTC.</summary>
    public static long ToUnixTime(this DateTime time) => new DateTimeOffset(time).ToUnixTimeSeconds();

    /// <summary>The text with accents and other combining marks removed ("Ångström" gives "Angstrom").</summary>
    public static string RemoveDiacritics(this string text)
    {
        var decomposed = text.Normalize(NormalizationForm.FormD);
        var kept = decomposed.Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark);
        return new string(kept.ToArray()).Normalize(NormalizationForm.FormC);
    }
}
