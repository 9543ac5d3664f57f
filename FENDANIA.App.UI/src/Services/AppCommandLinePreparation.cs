/*
 * Holds the data that prepares an app package for apply or removal: portable recipes, prepared
 * executions, installer-managed output selectors with hash baselines, and a binding to a sibling
 * staging directory. The two class-style records check their arguments and copy the incoming
 * sequences into read-only arrays when they are built. The staging binding deletes its directory
 * only after a chain of path, name and attribute checks passes.
 */
using FENDANIA.Models.Shared;
using FENDANIA.PrivilegedOperations;

namespace FENDANIA.App.UI.Services;

public abstract record AppRemovalPreparation(PrivilegeRequirement PrivilegeRequirement);

public sealed record PortableApplyRecipe(
    string Destination,
    bool Extract,
    string ExtractPath,
    string ExtractPassword,
    string ExecutablePath,
    bool UsePrivilegedSandbox = false);

public sealed record AppPackagePreparedExecution(
    PreparedOperation Operation,
    string Arguments);

public sealed record InstallerManagedOutputBaseline(
    int RootIndex,
    string RelativePath,
    ArtifactHash ArtifactHash);

public sealed record InstallerManagedOutputSelector
{
    public InstallerManagedOutputSelector(
        string relativePath,
        string arguments,
        IEnumerable<InstallerManagedOutputBaseline> baselines)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        ArgumentNullException.ThrowIfNull(arguments);
        ArgumentNullException.ThrowIfNull(baselines);
        RelativePath = relativePath;
        Arguments = arguments;
        // The sequence is copied once with ToArray, so later changes to the caller's collection do
        // not show up in Baselines.
        Baselines = Array.AsReadOnly(baselines.ToArray());
    }

    public string RelativePath { get; }

    public string Arguments { get; }

    public IReadOnlyList<InstallerManagedOutputBaseline> Baselines { get; }
}

public sealed record InstallerManagedTransformationRecipe
{
    public InstallerManagedTransformationRecipe(
        AppPackagePreparedExecution transformation,
        IEnumerable<string> outputRoots,
        IEnumerable<InstallerManagedOutputSelector> outputs)
    {
        ArgumentNullException.ThrowIfNull(transformation);
        ArgumentNullException.ThrowIfNull(outputRoots);
        ArgumentNullException.ThrowIfNull(outputs);

        // Each root is made absolute, with relative paths resolved against the current directory,
        // and then duplicates are dropped without regard to case, so "C:\Apps" and "c:\apps"
        // become one entry.
        var normalizedRoots = outputRoots
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var normalizedOutputs = outputs.ToArray();
        // The empty check runs after de-duplication, so several spellings of one root count as a
        // single root, and a recipe needs at least one root and one selector.
        if (normalizedRoots.Length == 0 || normalizedOutputs.Length == 0)
        {
            throw new ArgumentException("An installer-managed transformation requires output roots and selectors.");
        }

        Transformation = transformation;
        OutputRoots = Array.AsReadOnly(normalizedRoots);
        Outputs = Array.AsReadOnly(normalizedOutputs);
    }

    public AppPackagePreparedExecution Transformation { get; }

    public IReadOnlyList<string> OutputRoots { get; }

    public IReadOnlyList<InstallerManagedOutputSelector> Outputs { get; }
}

/// <summary>
/// Connects an outer artifact to the staging directory beside it. The directory is
/// only deleted when it sits next to the outer artifact and carries the expected marker name.
/// </summary>
public sealed record AppPackageStagingBinding(
    string OuterArtifactPath,
    string DirectoryPath)
{
    /// <summary>
    /// Returns without a signal when the directory is missing, fails a check, or cannot be deleted
    /// because of IO or access errors, so callers cannot tell whether it was removed.
    /// </summary>
    internal void DeleteIfTrusted()
    {
        if (!Directory.Exists(DirectoryPath) || !IsTrusted())
        {
            return;
        }

        try
        {
            Directory.Delete(DirectoryPath, recursive: true);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            // A failed cleanup attempt is ignored.
        }
    }

    private bool IsTrusted()
    {
        if (string.IsNullOrWhiteSpace(OuterArtifactPath)
            || string.IsNullOrWhiteSpace(DirectoryPath))
        {
            return false;
        }

        // For a path at a drive root, GetDirectoryName gives null, and that case is rejected
        // below.
        var containingDirectory = Path.GetDirectoryName(Path.GetFullPath(OuterArtifactPath));
        if (string.IsNullOrWhiteSpace(containingDirectory))
        {
            return false;
        }

        var directory = Path.GetFullPath(DirectoryPath);
        // The staging directory's parent must be the same folder as the outer artifact's, compared
        // without regard to case.
        if (!string.Equals(Path.GetDirectoryName(directory), containingDirectory,
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        const string prefix = ".qi-prepared-";
        var name = Path.GetFileName(directory);
        // The name must be the prefix, matched case-sensitively, followed by exactly a
        // 32-hex-digit GUID in "N" format with no dashes or braces.
        if (!name.StartsWith(prefix, StringComparison.Ordinal)
            || !Guid.TryParseExact(name[prefix.Length..], "N", out _))
        {
            return false;
        }

        // A directory that is a reparse point, such as a symbolic link or junction, is refused
        // rather than deleted recursively.
        var attributes = File.GetAttributes(directory);
        return (attributes & FileAttributes.ReparsePoint) == 0;
    }
}
