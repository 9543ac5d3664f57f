namespace FENDANIA.App.UI.Diagnostics;

using System.Text.RegularExpressions;

/// <summary>
/// Redacts the user's profile path, user and machine names, user folders in any path, UNC
/// shares, e-mail addresses, URL credentials, queries and fragments, authorization values,
/// secret-bearing key=value pairs and JWTs, then caps the result.
/// </summary>
public sealed class DiagnosticSanitizer : IDiagnosticSanitizer
{
    private const RegexOptions Options = RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Compiled;
    private static readonly Regex Authorization = new(@"\b(authorization\s*[:=]\s*)(?:(?:bearer|basic|negotiate|ntlm)\s+)?[^\s,;""']+", Options);
    private static readonly Regex Bearer = new(@"\b(bearer\s+)[A-Za-z0-9\-._~+/]+=*", Options);
    private static readonly Regex SecretParameter = new(@"\b((?:access_|refresh_|id_)?token|api_?key|client_secret|secret|password|pwd)=[^&\s""';,]+", Options);
    private static readonly Regex Url = new(@"\b([a-z][a-z0-9+.\-]*://)(?:[^@/\s?#""']*@)?([^\s?#""']*)(?:\?[^\s#""']*)?(?:#[^\s""']*)?", Options);
    private static readonly Regex Email = new(@"[A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,}", Options);
    private static readonly Regex UserFolder = new(@"\b([a-z]:[\\/](?:users|documents and settings)[\\/])[^\\/\s""':;|<>]+|((?<![a-z0-9])/(?:home|users)/)[^/\s""':;|<>]+", Options);
    private static readonly Regex UncShare = new(@"\\\\[^\\/\s""']+\\[^\\/\s""']+", Options);
    private static readonly Regex Jwt = new(@"\beyJ[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]*", Options);

    private readonly string? _profilePath;
    private readonly Regex? _identityNames;

    /// <summary>Redacts the current Windows user's profile path, user name and machine name.</summary>
    public DiagnosticSanitizer()
        : this(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            Environment.UserName,
            Environment.MachineName)
    {
    }

    internal DiagnosticSanitizer(string? profilePath, params string?[] identityNames)
    {
        _profilePath = string.IsNullOrWhiteSpace(profilePath)
            ? null
            : profilePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Names shorter than two characters would redact ordinary words, so they are left to the
        // path rules.
        var names = identityNames
            .Where(static name => name is { Length: >= 2 })
            .Select(static name => Regex.Escape(name!))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        _identityNames = names.Length == 0
            ? null
            : new Regex(@"(?<![A-Za-z0-9])(?:" + string.Join("|", names) + @")(?![A-Za-z0-9])", Options);
    }

    public string? Sanitize(string? value, int maximumLength)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(maximumLength);
        if (value is null)
        {
            return null;
        }

        if (_profilePath is not null)
        {
            value = value.Replace(_profilePath, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        }

        // URLs and e-mail addresses go first, so credentials, queries and whole addresses leave
        // before names are looked for; names go before the rules that write placeholders.
        value = Url.Replace(value, "$1$2");
        value = Email.Replace(value, "[email]");
        if (_identityNames is not null)
        {
            value = _identityNames.Replace(value, "[redacted]");
        }

        value = Authorization.Replace(value, "$1[redacted]");
        value = Bearer.Replace(value, "$1[redacted]");
        value = SecretParameter.Replace(value, "$1=[redacted]");
        value = Jwt.Replace(value, "[token]");
        value = UserFolder.Replace(value, "$1$2[user]");
        value = UncShare.Replace(value, @"\\[share]");

        return Cap(value, maximumLength);
    }

    /// <summary>Type names and sources are single-line: control characters become spaces first.</summary>
    public string? SanitizeExceptionMetadata(string? value, int maximumLength)
    {
        if (value is null)
        {
            return Sanitize(value, maximumLength);
        }

        return Sanitize(new string(value.Select(static c => char.IsControl(c) ? ' ' : c).ToArray()), maximumLength);
    }

    /// <summary>A fully qualified local path keeps only its last segment.</summary>
    public string? SanitizePackageIdentity(string? value, int maximumLength)
    {
        if (value is not null && Path.IsPathFullyQualified(value))
        {
            value = Path.GetFileName(value.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }

        return SanitizeExceptionMetadata(value, maximumLength);
    }

    /// <summary>Cuts to the cap without splitting a surrogate pair.</summary>
    private static string Cap(string value, int maximumLength)
    {
        if (value.Length <= maximumLength)
        {
            return value;
        }

        var length = maximumLength;
        if (length > 0 && char.IsHighSurrogate(value[length - 1]))
        {
            length--;
        }

        return value[..length];
    }
}
