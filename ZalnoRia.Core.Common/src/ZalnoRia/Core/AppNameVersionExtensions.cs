using System.Text.RegularExpressions;

namespace ZalnoRia.Core;

/// <summary>
/// Turns the names programs register ("Tool 2.1 (x64)") into the bare app name and its version.
/// The lists come from the service's client settings and may be replaced at run time.
/// </summary>
public static class AppNameVersionExtensions
{
    private static readonly Regex DottedVersion = new(@"(?<=^|[\s_(-])[vV]?(\d+(?:\.\d+)+)(?=$|[\s_)-])", RegexOptions.CultureInvariant);
    private static readonly Regex TrailingNumber = new(@"\s(\d+)$", RegexOptions.CultureInvariant);

    /// <summary>Words CleanAppName takes out of a name, such as architecture tags.</summary>
    public static List<string> AppNameCleanList { get; set; } = ["(x64)", "(x86)", "(64-bit)", "(32-bit)", "x64", "x86", "64-bit", "32-bit"];

    /// <summary>Words taken out of a name before its language is guessed from it.</summary>
    public static List<string> AppNameExcludeList { get; set; } = [];

    /// <summary>Words after which a lone number is part of the name, not its version ("Office 365").</summary>
    public static List<string> AppNameExcludeIfNumberAfterList { get; set; } = [];

    /// <summary>The name without the words of <see cref="AppNameCleanList"/>, its spaces collapsed.</summary>
    public static string? CleanAppName(this string? name)
    {
        if (name is null)
            return null;

        var result = AppNameCleanList.Where(word => !string.IsNullOrWhiteSpace(word))
            .Aggregate(name, (text, word) => Regex.Replace(text, $@"(?<!\w){Regex.Escape(word.Trim())}(?!\w)", " ", RegexOptions.IgnoreCase));
        return Tidy(result);
    }

    /// <summary>The cleaned name without the version it carries.</summary>
    public static string? ExtractAppName(this string? name) => name is null ? null : name.ExtractAppNameAndVersion(null, out _, true);

    /// <summary>
    /// The name without its version: the given version when the name holds it, else the last
    /// dotted number in it, else a lone trailing number that doesn't follow a word of
    /// <see cref="AppNameExcludeIfNumberAfterList"/>. The version found comes out; with clean,
    /// the name is also cleaned.
    /// </summary>
    public static string ExtractAppNameAndVersion(this string? name, string? version, out string? foundVersion, bool clean)
    {
        foundVersion = null;
        if (string.IsNullOrWhiteSpace(name))
            return name?.Trim() ?? string.Empty;

        var result = name;
        var given = version?.Trim();
        var at = string.IsNullOrEmpty(given) ? -1 : result.IndexOf(given, StringComparison.OrdinalIgnoreCase);
        if (at > 0)
        {
            foundVersion = given;
            result = result.Remove(at, given!.Length);
        }
        else if (DottedVersion.Matches(result).LastOrDefault() is { } dotted)
        {
            foundVersion = dotted.Groups[1].Value;
            result = result.Remove(dotted.Index, dotted.Length);
        }
        else if (TrailingNumber.Match(result) is { Success: true } number
                 && !AppNameExcludeIfNumberAfterList.Any(word => result[..number.Index].TrimEnd().EndsWith(word, StringComparison.OrdinalIgnoreCase)))
        {
            foundVersion = number.Groups[1].Value;
            result = result.Remove(number.Index);
        }

        result = Tidy(result.Replace("()", " "));
        return clean ? result.CleanAppName() ?? string.Empty : result;
    }

    private static string Tidy(string text) => Regex.Replace(text, @"\s+", " ").Trim().TrimEnd('-', '_', ',').Trim();
}
