using System.Security.Cryptography;
using FENDANIA.Models.Shared.V1.ClientUpdates;

namespace FENDANIA.ClientUpdate.Coordinator;

/// <summary>
/// Keeps downloaded packages under the package root, named by their SHA-256, and the folders
/// their files are staged in. A package already there whole is used again.
/// </summary>
public sealed class FileClientUpdatePackageStore(HttpClient httpClient, string packageRoot)
{
    public string GetStagingFolder(string version) => Path.Combine(packageRoot, "staged", version);

    /// <summary>The package file, downloaded unless a copy with the published length and hash is already kept.</summary>
    public async Task<string> DownloadAsync(ClientUpdateArtifactDescriptor artifact, CancellationToken cancellationToken)
    {
        var folder = Path.Combine(packageRoot, "packages");
        var file = Path.Combine(folder, artifact.Sha256.ToLowerInvariant() + ".zip");
        if (File.Exists(file) && new FileInfo(file).Length == artifact.ByteLength
            && string.Equals(await HashAsync(file, cancellationToken).ConfigureAwait(false), artifact.Sha256, StringComparison.OrdinalIgnoreCase))
            return file;

        Directory.CreateDirectory(folder);
        var partial = file + ".partial";
        using (var response = await httpClient.GetAsync(artifact.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            await using var output = File.Create(partial);
            await response.Content.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
        }

        if (new FileInfo(partial).Length != artifact.ByteLength)
        {
            File.Delete(partial);
            throw new InvalidDataException("The downloaded package has the wrong length.");
        }

        File.Move(partial, file, overwrite: true);
        return file;
    }

    internal static async Task<string> HashAsync(string file, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(file);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
    }
}
