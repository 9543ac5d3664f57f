/*
 * Verifies a downloaded package and extracts its files into a staging folder, and returns a
 * package only when every check passes. The archive's SHA-256 is checked before anything is
 * extracted. Each manifest file is then matched to an archive entry by normalized path, extracted
 * and hashed. Entries the manifest doesn't list are rejected, and last the signatures of the files
 * that need one are checked on the staged copies. The first failure returns false with its message
 * and no package.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using FENDANIA.Models.Shared.V1.ClientUpdates;
using FENDANIA.PrivilegedOperations;

namespace FENDANIA.ClientUpdate.Coordinator;

/// <summary>
/// Checks a downloaded package against its published description: the package's SHA-256, then
/// each file its manifest lists (a safe relative path, its length and SHA-256, nothing unlisted),
/// and the Authenticode signature of the files that need one. The files are staged on the way.
/// </summary>
public sealed class Sha256AuthenticodePackageVerifier(AuthenticodeTrustAuthority trustAuthority)
{
    public bool TryVerify(
        string artifactFile,
        ClientUpdateArtifactDescriptor artifact,
        string stagingFolder,
        out ClientUpdatePackage? package,
        out string? failure)
    {
        package = null;
        using (var stream = File.OpenRead(artifactFile))
        {
            // Hashing the whole archive first means a changed or incomplete download is rejected
            // before any entry is opened.
            if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(stream)), artifact.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                failure = "The package's SHA-256 doesn't match the published one.";
                return false;
            }
        }

        // Recreating the folder empty stops files left from an earlier pass from mixing with this
        // package's files.
        if (Directory.Exists(stagingFolder))
            Directory.Delete(stagingFolder, recursive: true);
        Directory.CreateDirectory(stagingFolder);
        using (var archive = ZipFile.OpenRead(artifactFile))
        {
            var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in artifact.Manifest.Files)
            {
                // The set ignores case, so two manifest paths that differ only in case count as a
                // duplicate and fail here.
                if (!PrivilegedPortablePackagePolicy.TryNormalizeRelativeFilePath(file.RelativePath, out var relative) || !listed.Add(relative))
                {
                    failure = $"The manifest path {file.RelativePath} isn't a safe relative path.";
                    return false;
                }

                var entry = archive.Entries.FirstOrDefault(item => Normalized(item.FullName) == relative);
                var staged = Path.Combine(stagingFolder, relative);
                // entry.Length is the uncompressed size, and it is compared with the manifest's
                // length before anything is extracted.
                if (entry is null || entry.Length != file.ByteLength)
                {
                    failure = $"The package's {file.RelativePath} is missing or has the wrong length.";
                    return false;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
                entry.ExtractToFile(staged);
                using var content = File.OpenRead(staged);
                if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(content)), file.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    failure = $"The package's {file.RelativePath} doesn't match its SHA-256.";
                    return false;
                }
            }

            // Entries whose names end in '/' are folders and are skipped. Any file entry whose
            // normalized path isn't listed fails the package.
            if (archive.Entries.Where(entry => !entry.FullName.EndsWith('/')).FirstOrDefault(entry => !listed.Contains(Normalized(entry.FullName))) is { } unlisted)
            {
                failure = $"The package holds {unlisted.FullName}, which its manifest doesn't list.";
                return false;
            }
        }

        foreach (var file in artifact.Manifest.Files.Where(file => file.RequiresAuthenticode))
        {
            if (!trustAuthority.IsTrusted(Path.Combine(stagingFolder, Normalized(file.RelativePath)), out var reason))
            {
                failure = $"{file.RelativePath}: {reason}";
                return false;
            }
        }

        package = new ClientUpdatePackage(artifact.Manifest.PackageVersion, stagingFolder, artifact.Manifest);
        failure = null;
        return true;
    }

    /// <summary>
    /// A path that can't be normalized is returned with a NUL character in front instead of being
    /// dropped. The entry then still goes through the matching and unlisted checks.
    /// </summary>
    private static string Normalized(string path)
        => PrivilegedPortablePackagePolicy.TryNormalizeRelativeFilePath(path, out var normalized) ? normalized : "\0" + path;
}
