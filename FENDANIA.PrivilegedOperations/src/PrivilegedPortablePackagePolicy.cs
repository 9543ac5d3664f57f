/*
 * Validates portable package recipes and relative entry-point paths, and works out the fixed
 * on-disk locations for portable packages. GetDefaultEntryPointPath chains the pieces. It
 * normalizes the entry point with TryNormalizeRelativeFilePath, finds the root beside the product
 * folder with GetDefaultRoot, and adds the package folder from GetSandboxPath. It then appends the
 * normalized path. ValidateRecipe reuses the same path check, so a recipe that passes always
 * yields a usable entry point.
 */
using System.IO.Compression;

namespace FENDANIA.PrivilegedOperations;

public static class PrivilegedPortablePackagePolicy
{
    private const int MaximumRelativePathLength = 512;

    /// <summary>
    /// A recipe passes only with protocol version 11, a defined payload kind and an entry point
    /// that normalizes, and every failure gives the same message.
    /// </summary>
    public static PrivilegedValidationResult ValidateRecipe(
        PrivilegedPortablePackageRecipe recipe) =>
        recipe is null
        || recipe.ProtocolVersion != 11
        || !Enum.IsDefined(recipe.PayloadKind)
        || !TryNormalizeRelativeFilePath(recipe.RelativeEntryPoint, out _)
            ? new(false, "The portable package recipe is invalid.")
            : PrivilegedValidationResult.Valid;

    public static bool TryNormalizeRelativeFilePath(
        string path,
        out string normalized)
    {
        // Set before any check so that every false return leaves an empty string rather than a
        // partial value.
        normalized = string.Empty;
        // Rejects empty or overlong paths and paths with NUL, line breaks or a colon, which also
        // excludes drive-relative forms such as C:x. Also rejects any path rooted by a leading
        // slash, a backslash or the platform's rooting rules.
        if (string.IsNullOrWhiteSpace(path)
            || path.Length > MaximumRelativePathLength
            || path.IndexOfAny(['\0', '\r', '\n', ':']) >= 0
            || path.StartsWith('/')
            || path.StartsWith('\\')
            || Path.IsPathRooted(path))
            return false;

        // Both separators are unified so the checks below see one form. Leading slashes are
        // already refused, so rejecting a trailing slash and doubled slashes means no component
        // can be empty.
        string inspectable = path.Replace('\\', '/');
        if (inspectable.EndsWith('/')
            || inspectable.Contains("//", StringComparison.Ordinal))
            return false;

        string[] components = inspectable.Split('/');
        if (components.Length == 0 || components.Any(IsInvalidComponent))
            return false;
        // Example: "bin\tool.exe" splits into bin and tool.exe and is rejoined with the platform
        // separator.
        normalized = string.Join(Path.DirectorySeparatorChar, components);
        return true;
    }

    public static string GetDefaultRoot(string productRoot)
    {
        string fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(
            productRoot));
        // UNC and device-prefixed roots are refused, so only local fully qualified paths go on.
        if (!Path.IsPathFullyQualified(fullRoot)
            || fullRoot.StartsWith("\\\\", StringComparison.Ordinal)
            || fullRoot.StartsWith("\\\\?\\", StringComparison.Ordinal)
            || fullRoot.StartsWith("\\\\.\\", StringComparison.Ordinal))
            throw new InvalidOperationException(
                "The deterministic portable package root is unavailable.");

        DirectoryInfo? parent = Directory.GetParent(fullRoot);
        string? productName = Path.GetFileName(fullRoot);
        // A drive root such as C:\ has no parent or name, so no sibling folder can be placed
        // beside it.
        if (parent is null || string.IsNullOrWhiteSpace(productName))
            throw new InvalidOperationException(
                "The deterministic portable package root is unavailable.");
        // Example: a product root of C:\Apps\Tool\ trims to C:\Apps\Tool, giving C:\Apps\Tool
        // Portable Apps.
        return Path.Combine(parent.FullName, productName + " Portable Apps");
    }

    public static string GetSandboxPath(
        string portableRoot,
        Guid packageUid)
    {
        if (packageUid == Guid.Empty)
            throw new ArgumentException(
                "The portable package id is invalid.",
                nameof(packageUid));
        // The "N" format gives 32 hex digits without hyphens, so each package id maps to its own
        // folder name.
        return Path.Combine(
            Path.GetFullPath(portableRoot),
            packageUid.ToString("N"));
    }

    public static string GetDefaultEntryPointPath(
        string productRoot,
        Guid packageUid,
        string relativeEntryPoint)
    {
        if (!TryNormalizeRelativeFilePath(
            relativeEntryPoint,
            out string normalized))
            throw new ArgumentException(
                "The portable entry point must be a bounded relative file path.",
                nameof(relativeEntryPoint));
        return Path.Combine(
            GetSandboxPath(GetDefaultRoot(productRoot), packageUid),
            normalized);
    }

    private static bool IsInvalidComponent(string component)
    {
        // Dot segments would escape the package folder. Names ending in a space or dot are refused
        // because Windows trims those characters.
        if (component == "." || component == ".."
            || component.EndsWith(' ') || component.EndsWith('.')
            || component.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return true;

        // Device names are checked on the text before the first dot, so con.txt and NUL.tar.gz are
        // both reserved.
        string stem = component.Split('.')[0];
        bool reserved = stem.Equals(
            "CON",
            StringComparison.OrdinalIgnoreCase)
            || stem.Equals(
            "PRN",
            StringComparison.OrdinalIgnoreCase)
            || stem.Equals(
            "AUX",
            StringComparison.OrdinalIgnoreCase)
            || stem.Equals(
            "NUL",
            StringComparison.OrdinalIgnoreCase);
        // COM and LPT count as reserved only with one trailing digit 1 to 9 or superscript one,
        // two or three. LPT1.log is refused, but COM0 and COM10 pass.
        if (!reserved && stem.Length == 4
            && (stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
            || stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)))
            reserved = stem[3] is >= '1' and <= '9' or '\u00B2' or '\u00B3'
                or '\u00B9';
        return reserved;
    }
}
