using System.Globalization;
using System.Xml.Linq;

using ZalnoRia.InstalledApps.Models;

namespace ZalnoRia.InstalledApps.Services;

/// <summary>
/// Platform parsing and manifest-reading helpers for MSIX packages: pure functions over
/// architecture tokens, grid rows, <see cref="MsixPackageInfo"/>, and manifest XML.
/// </summary>
public static class MsixPackageParser
{
    /// <summary>
    /// Maps an architecture token case-insensitively. Anything other than the four known tokens,
    /// including "neutral", gives Undefined, and callers treat that as "no concrete architecture".
    /// </summary>
    public static PlatformType ParseMsixPlatform(string archString) =>
        archString.ToLowerInvariant() switch
        {
            "x64" => PlatformType.x64,
            "x86" => PlatformType.x86,
            "arm64" => PlatformType.Arm64,
            "arm" => PlatformType.Arm32,
            _ => PlatformType.Undefined,
        };

    /// <summary>
    /// Filters grid rows: at least five columns are required, the architecture column must be
    /// a concrete architecture, and the display name must not be a raw <c>@{...}</c> resource string.
    /// </summary>
    public static bool IsValidMsixPackageEntry(string[] parts, string displayName)
    {
        if (parts.Length < 5)
            return false;

        // Column 2 carries the architecture. Neutral or unknown rows are dropped here, so
        // framework-style entries with no concrete architecture never become apps.
        if (ParseMsixPlatform(parts[2]) is PlatformType.Undefined)
            return false;

        // An unresolved resource reference comes back as the raw @{...} string.
        if (displayName?.StartsWith('@') ?? false)
            return false;

        return true;
    }

    /// <summary>
    /// Reconstructs <c>{Name}_{Publisher}</c> — the <c>PackageFamilyName</c> format — from a
    /// grid-format row's first and last columns.
    /// </summary>
    public static string GetPackageFamilyName(string[] parts)
    {
        // The same five-column minimum as IsValidMsixPackageEntry, so a row that passed validation
        // always yields a name.
        if (parts.Length < 5)
            return null;

        // parts[^1] is the last column, so a row with extra middle columns still yields
        // Name_Publisher, for example "App_8wekyb3d" from ["App", …, "8wekyb3d"].
        return $"{parts[0]}_{parts[^1]}";
    }

    /// <summary>
    /// Apps that are listed: no framework or resource packages, and only packages with a visible app.
    /// </summary>
    public static bool IsUserFacingApp(MsixPackageInfo pkg) => !pkg.IsFramework && !pkg.IsResourcePackage && pkg.HasVisibleApp;

    /// <summary>
    /// Resolves an MSIX app's display name: the app list entry name first, then the manifest
    /// name, with the package name as the last resort. Empty names, <c>ms-resource:</c> URIs and
    /// <c>@{...}</c> resource expressions are not usable.
    /// </summary>
    public static string ResolveMsixDisplayName(string appListDisplayName, string manifestDisplayName, string packageName)
    {
        if (IsUsableDisplayName(appListDisplayName))
            return appListDisplayName.Trim();

        if (IsUsableDisplayName(manifestDisplayName))
            return manifestDisplayName.Trim();

        return packageName;
    }

    /// <summary>
    /// The "ms-resource:" test ignores case, but '@' is checked as a plain leading character;
    /// whitespace-only names are rejected before either test.
    /// </summary>
    private static bool IsUsableDisplayName(string name) =>
        !string.IsNullOrWhiteSpace(name)
        && !name.StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase)
        && !name.StartsWith('@');

    /// <summary>
    /// Builds an <see cref="InstalledApp"/> from a <see cref="MsixPackageInfo"/> record. Returns
    /// <c>null</c> when the record is not a user-facing app (see <see cref="IsUserFacingApp"/>).
    /// <paramref name="manifest"/> supplies the resolved display names and metadata (see
    /// <see cref="ResolveMsixDisplayName"/>).
    /// </summary>
    public static InstalledApp MapToInstalledApp(MsixPackageInfo pkg, MsixManifestInfo manifest)
    {
        if (!IsUserFacingApp(pkg))
            return null;

        // The package name is the last fallback, so the display name is never null unless pkg.Name
        // is.
        string displayName = ResolveMsixDisplayName(pkg.DisplayName, manifest?.DisplayName, pkg.Name);
        return new InstalledApp
        {
            AppName = pkg.Name,
            DisplayName = displayName,
            DisplayVersion = pkg.Version,
            Publisher = FirstNonEmpty(pkg.Publisher, manifest?.PublisherDisplayName),
            Comments = FirstNonEmpty(manifest?.AppSpecificDescription, manifest?.Description, pkg.Description),
            InstallLocation = pkg.InstallLocation,
            Language = manifest?.Language ?? 0,
            Platform = ParseMsixPlatform(pkg.Architecture ?? string.Empty),

            IsMsix = true,
            MsixOrigin = pkg.Origin,
            PackageFamilyName = pkg.FamilyName,
            MsixRegistrationScope = pkg.RegistrationScope,
        };
    }

    /// <summary>
    /// Returns the first argument that is neither null nor empty, else null. Used for the
    /// Publisher and Comments chains.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (string value in values)
        {
            // Whitespace-only strings count as present here, unlike IsUsableDisplayName, so a
            // blank publisher can win over the manifest value.
            if (!string.IsNullOrEmpty(value))
                return value;
        }
        return null;
    }

    /// <summary>
    /// Reads a package's <c>AppxManifest.xml</c> from its install location. Returns null when
    /// the location is unset, the manifest is missing, or it cannot be parsed — manifest access
    /// is best-effort.
    /// </summary>
    public static MsixManifestInfo TryReadManifest(string installLocation)
    {
        if (string.IsNullOrEmpty(installLocation))
            return null;

        string manifestPath = Path.Combine(installLocation, "AppxManifest.xml");
        if (!File.Exists(manifestPath))
            return null;

        try
        {
            using FileStream stream = File.OpenRead(manifestPath);
            return ParseManifest(XDocument.Load(stream));
        }
        catch
        {
            return null;
        }
    }

    private const string FoundationNs = "http://schemas.microsoft.com/appx/manifest/foundation/windows10";
    private const string UapNs = "http://schemas.microsoft.com/appx/manifest/uap/windows10";

    private static MsixManifestInfo ParseManifest(XDocument doc)
    {
        XNamespace ns = FoundationNs;
        XNamespace uap = UapNs;

        // Elements are looked up in the foundation namespace; a manifest whose root uses another
        // namespace yields all-null fields, not an exception.
        XElement properties = doc.Root?.Element(ns + "Properties");
        string displayName = properties?.Element(ns + "DisplayName")?.Value;
        string publisherDisplayName = properties?.Element(ns + "PublisherDisplayName")?.Value;
        string description = properties?.Element(ns + "Description")?.Value;
        string logo = properties?.Element(ns + "Logo")?.Value;

        // Language: a package that ships exactly one language-qualified Resource is that
        // language; zero or several leave it unset.
        int language = 0;
        // Resources without a Language attribute are neutral and ignored. A package listing both
        // "en-US" and "de-DE" has two entries, so the language stays 0.
        List<XElement> nonNeutralResources = [.. (doc.Root?.Element(ns + "Resources")?.Elements(ns + "Resource") ?? [])
            .Where(r => r.Attribute("Language") is not null)];
        if (nonNeutralResources.Count == 1)
        {
            try
            {
                language = CultureInfo.GetCultureInfo(nonNeutralResources[0].Attribute("Language").Value).LCID;
            }
            catch (CultureNotFoundException) { }
        }
        XElement app = doc.Root?.Element(ns + "Applications")?
            .Elements(ns + "Application")
            .FirstOrDefault(a =>
            {
                XElement ve = a.Element(uap + "VisualElements");
                string entry = ve?.Attribute("AppListEntry")?.Value;
                return !string.Equals(entry, "none", StringComparison.OrdinalIgnoreCase);
            });
        string executable = app?.Attribute("Executable")?.Value;

        // The primary app's VisualElements Description, distinct from the package's own
        // <Description> read above.
        string visualElementsDescription = app?.Element(uap + "VisualElements")?.Attribute("Description")?.Value;

        return new MsixManifestInfo(displayName, publisherDisplayName, description, logo, executable, language, visualElementsDescription);
    }

    /// <summary>Manifest-derived metadata for an MSIX package.</summary>
    public sealed record MsixManifestInfo(
        string DisplayName,
        string PublisherDisplayName,
        string Description,
        string LogoRelativePath,
        string PrimaryExecutableRelativePath,
        int Language,
        string AppSpecificDescription);

    /// <summary>
    /// Resolves <paramref name="relativePathInManifest"/> under <paramref name="installLocation"/>
    /// and returns the full path when the file exists, else null. Prefer
    /// <see cref="ResolveMsixLogoPath"/> for the package logo, which needs variant fallback.
    /// </summary>
    public static string ResolveManifestPath(string installLocation, string relativePathInManifest)
    {
        if (string.IsNullOrEmpty(installLocation) || string.IsNullOrEmpty(relativePathInManifest))
            return null;

        string full = Path.Combine(installLocation, relativePathInManifest);
        return File.Exists(full) ? full : null;
    }

    /// <summary>
    /// Resolves the package logo for <paramref name="logoRelativePath"/> (a manifest
    /// <c>&lt;Properties&gt;</c> <c>&lt;Logo&gt;</c> path like <c>Assets\StoreLogo.png</c>):
    /// the exact path when it exists, else the best variant on disk such as
    /// <c>StoreLogo.scale-200.png</c>. The variant search matches files in the logo's own
    /// directory that start with the base name followed by <c>.</c> or <c>_</c> and end with the
    /// logo's extension; high/black/white-contrast variants are ranked last, then the largest
    /// number in the qualifier wins (<c>scale-200</c>, <c>targetsize-256</c>).
    /// </summary>
    public static string ResolveMsixLogoPath(string installLocation, string logoRelativePath)
    {
        string exact = ResolveManifestPath(installLocation, logoRelativePath);
        if (exact is not null)
            return exact;

        // This repeats the emptiness check, because the null from ResolveManifestPath above cannot
        // tell empty input apart from a missing file.
        if (string.IsNullOrEmpty(installLocation) || string.IsNullOrEmpty(logoRelativePath))
            return null;

        string full = Path.Combine(installLocation, logoRelativePath);
        string dir = Path.GetDirectoryName(full);
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            return null;

        string baseName = Path.GetFileNameWithoutExtension(logoRelativePath);
        string extension = Path.GetExtension(logoRelativePath);

        string best = null;
        int bestScore = int.MinValue;
        try
        {
            foreach (string candidate in Directory.EnumerateFiles(dir))
            {
                string candidateName = Path.GetFileName(candidate);
                // A name must be longer than the base so that candidateName[baseName.Length] below
                // is in range. This also excludes the exact file, which was already found missing.
                if (candidateName.Length <= baseName.Length)
                    continue;
                if (!candidateName.StartsWith(baseName, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!candidateName.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                    continue;
                char separator = candidateName[baseName.Length];
                // Requiring '.' or '_' right after the base stops "StoreLogoWide.png" from
                // matching the base "StoreLogo".
                if (separator is not ('.' or '_'))
                    continue;

                // The qualifier passed on still includes the extension. Digits in something like
                // ".png" are harmless, but an extension such as ".mp4" would add its number.
                int score = ScoreLogoQualifier(candidateName[baseName.Length..]);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = candidate;
                }
            }
        }
        catch
        {
            return null;
        }

        return best;
    }

    /// <summary>Ranks a variant qualifier suffix for logo fallback: a high/black/white-contrast
    /// qualifier is heavily penalized, then the largest integer in the qualifier string is
    /// added.</summary>
    private static int ScoreLogoQualifier(string qualifier)
    {
        string lower = qualifier.ToLowerInvariant();
        int score = 0;
        if (lower.Contains("contrast-black") || lower.Contains("contrast-white") || lower.Contains("contrast-high"))
            score -= 100_000;

        // The score uses the largest run of digits: ".scale-200.png" gives 200,
        // ".targetsize-256_altform-unplated.png" gives 256, and a qualifier with no digits gives
        // 0.
        int current = 0, largest = 0;
        foreach (char c in lower)
        {
            if (char.IsDigit(c))
                current = (current * 10) + (c - '0');
            else
            {
                if (current > largest) largest = current;
                current = 0;
            }
        }
        // A trailing run of digits has no following character to close it, so it is checked after
        // the loop.
        if (current > largest) largest = current;
        return score + largest;
    }
}
