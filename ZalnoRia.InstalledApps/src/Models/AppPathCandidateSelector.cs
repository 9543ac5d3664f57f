/*
 * Picks the executable that best stands for an installed app from the files listed under its app
 * paths. Select flattens each AppPath's files and, given an anchor, keeps only files under that
 * directory. It drops files the existence check rejects and scores the rest with
 * CompareProductIdentity and CompareVersion. It then filters on product agreement, ranks the
 * candidates and wraps the winner with a confidence level and a directory.
 */
using System.Text.RegularExpressions;

namespace ZalnoRia.InstalledApps.Models;

public static partial class AppPathCandidateSelector
{
    public static ExecutableAssociationResolution? Select(
        IEnumerable<AppPath> appPaths,
        string appName,
        Version? displayVersion,
        string publisher,
        string regCompany,
        string? anchoredLocation = null,
        bool allowWeakFallbacks = false,
        Func<string, bool>? fileExists = null)
    {
        ArgumentNullException.ThrowIfNull(appPaths);
        fileExists ??= File.Exists;
        var hasAnchor = !string.IsNullOrWhiteSpace(anchoredLocation);
        // Null AppPath entries and null Files are skipped, and the anchor filter runs before any
        // disk check.
        var scored = appPaths
            .Where(path => path?.Files is not null)
            .SelectMany(path => path.Files!.Values.Select(file => new Candidate(path, file)))
            .Where(candidate => !hasAnchor || IsDescendantOrSelf(anchoredLocation!, candidate.File.FileName))
            .Where(candidate => fileExists(candidate.File.FileName))
            .Select(candidate => Score(candidate, appName, displayVersion, publisher, regCompany))
            .ToList();
        // With an anchor, any agreement other than None qualifies; without one only Exact does.
        var productMatches = scored
            .Where(candidate => hasAnchor
                ? candidate.ProductAgreement != AppPathProductAgreement.None
                : candidate.ProductAgreement == AppPathProductAgreement.Exact)
            .ToList();
        // Candidates with no product agreement become eligible only when an anchor is present and
        // allowWeakFallbacks is true; otherwise an empty list makes Select return null.
        var eligible = productMatches.Count > 0
            ? productMatches
            : hasAnchor && allowWeakFallbacks
                ? scored
                : [];
        // Enum values and properties rank descending: product agreement, version agreement,
        // AppPathSource, file version, then file size. The normalized path, case-insensitive
        // ascending, breaks the last ties so input order does not decide.
        var selected = eligible
            .OrderByDescending(candidate => candidate.ProductAgreement)
            .ThenByDescending(candidate => candidate.VersionAgreement)
            .ThenByDescending(candidate => candidate.File.AppPathSource)
            .ThenByDescending(candidate => candidate.File.FileFullVersion)
            .ThenByDescending(candidate => candidate.File.FileSize)
            .ThenBy(candidate => NormalizePath(candidate.File.FileName), StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
        if (selected is null)
        {
            return null;
        }
        // Trusted needs Exact product agreement plus either an anchor or an Exact version; Exact
        // product with a SameMajorAndMinor version and no anchor gives VerifiedExecutable.
        var unchallengedIdentity = selected.ProductAgreement == AppPathProductAgreement.Exact
            && (hasAnchor || selected.VersionAgreement == AppPathVersionAgreement.Exact);
        var confidence = unchallengedIdentity
            ? ExecutableAssociationConfidence.Trusted
            : ExecutableAssociationConfidence.VerifiedExecutable;
        var directory = hasAnchor
            ? NormalizePath(anchoredLocation!)
            : NormalizePath(selected.Path.AppFolder ?? Path.GetDirectoryName(selected.File.FileName) ?? string.Empty);
        return new ExecutableAssociationResolution(
            directory,
            selected.File.FileName,
            selected.File.WorkingDirectory,
            confidence,
            selected.File,
            selected.ProductAgreement,
            selected.VersionAgreement);
    }
    /// <summary>
    /// Compares names as case-insensitive token sets after removing every token found in the
    /// attribution names. Example: installed "Foo Editor 2021", candidate "Foo Editor Pro",
    /// attribution "Foo Corp" leaves {Editor} and {Editor, Pro}, which gives Containment. {Editor,
    /// Pro} against {Editor, Lite} gives MultipleOptionalTokenDifferences, and no shared token
    /// gives None.
    /// </summary>
    public static AppPathProductAgreement CompareProductIdentity(
        string installedName,
        string candidateName,
        params string[] attributionNames)
    {
        var attributionTokens = attributionNames.SelectMany(Tokenize).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var installed = Tokenize(installedName).Where(token => !attributionTokens.Contains(token)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var candidate = Tokenize(candidateName).Where(token => !attributionTokens.Contains(token)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (installed.Count == 0 || candidate.Count == 0)
        {
            return AppPathProductAgreement.None;
        }
        if (installed.SetEquals(candidate))
        {
            return AppPathProductAgreement.Exact;
        }
        if (installed.IsSubsetOf(candidate) || candidate.IsSubsetOf(installed))
        {
            return AppPathProductAgreement.Containment;
        }
        return installed.Overlaps(candidate)
            ? AppPathProductAgreement.MultipleOptionalTokenDifferences
            : AppPathProductAgreement.None;
    }
    /// <summary>
    /// Appending a separator before the prefix test keeps C:\App from matching
    /// C:\Application\a.exe; both separator characters are tried, and blank input returns false.
    /// </summary>
    public static bool IsDescendantOrSelf(string rootDirectory, string candidateFile)
    {
        if (string.IsNullOrWhiteSpace(rootDirectory) || string.IsNullOrWhiteSpace(candidateFile))
        {
            return false;
        }
        var root = NormalizePath(rootDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var candidate = NormalizePath(candidateFile);
        return candidate.Equals(root, StringComparison.OrdinalIgnoreCase)
            || candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || candidate.StartsWith(root + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Takes the best agreement among shortcut name, description and product name; null names
    /// tokenize to nothing and score None.
    /// </summary>
    private static ScoredCandidate Score(
        Candidate candidate,
        string appName,
        Version? displayVersion,
        string publisher,
        string regCompany)
    {
        var product = new[]
            {
                candidate.File.ShortcutName,
                candidate.File.FileDescription,
                candidate.File.ProductName,
            }
            .Select(name => CompareProductIdentity(appName, name!, publisher, regCompany, candidate.File.CompanyName!))
            .Max();
        var version = CompareVersion(displayVersion, candidate.File.FileFullVersion);
        return new ScoredCandidate(candidate.Path, candidate.File, product, version);
    }
    private static AppPathVersionAgreement CompareVersion(Version? installed, Version? candidate)
    {
        if (installed is null || candidate is null)
        {
            return AppPathVersionAgreement.Unavailable;
        }
        if (installed.Major == candidate.Major
            && installed.Minor == candidate.Minor
            && Math.Max(installed.Build, 0) == Math.Max(candidate.Build, 0)
            && Math.Max(installed.Revision, 0) == Math.Max(candidate.Revision, 0))
        {
            return AppPathVersionAgreement.Exact;
        }
        return installed.Major == candidate.Major && installed.Minor == candidate.Minor
            ? AppPathVersionAgreement.SameMajorAndMinor
            : AppPathVersionAgreement.Differs;
    }
    /// <summary>
    /// Runs of letters and decimal digits become tokens, and all-digit runs such as years are
    /// dropped, while "x64" stays.
    /// </summary>
    private static IEnumerable<string> Tokenize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            yield break;
        }
        foreach (Match match in ProductTokenRegex().Matches(value))
        {
            var token = match.Value;
            if (!token.All(char.IsDigit))
            {
                yield return token;
            }
        }
    }
    /// <summary>
    /// Resolves relative input against the current directory and strips trailing separators; if
    /// GetFullPath throws, the trimmed input is used.
    /// </summary>
    private static string NormalizePath(string path)
    {
        try
        {
            return Path.GetFullPath(path)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (Exception)
        {
            return path.Trim().TrimEnd('\\', '/');
        }
    }
    [GeneratedRegex(@"[\p{L}\p{Nd}]+", RegexOptions.CultureInvariant)]
    private static partial Regex ProductTokenRegex();
    private sealed record Candidate(AppPath Path, AppPathFile File);
    private sealed record ScoredCandidate(
        AppPath Path,
        AppPathFile File,
        AppPathProductAgreement ProductAgreement,
        AppPathVersionAgreement VersionAgreement);
}
