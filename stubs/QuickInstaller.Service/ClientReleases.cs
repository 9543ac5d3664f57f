// Part of the web service stand-in: the client releases it publishes, read from a JSON file.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FENDANIA.Models.Shared.V1.ClientUpdates;

namespace QuickInstaller.Service;

/// <summary>
/// One published client release: who it is for, its version and licence, and the folder whose
/// files make its package. The files named in SignedFiles are the ones that need Authenticode.
/// </summary>
public sealed record ClientRelease(
    ClientReleaseChannel Channel,
    ClientEdition Edition,
    string RuntimeIdentifier,
    ClientDeploymentMode? DeploymentMode,
    string Version,
    string MinimumVersion,
    DateTimeOffset ReleaseDate,
    string PackageFolder,
    string[] SignedFiles,
    ClientReleaseEula Eula,
    int CoordinatorContractVersion = 1);

public sealed record ClientReleaseEula(string Revision, bool RequiresAcceptance, string ChangeSummary, string FullText);

public sealed class ClientReleases
{
    private readonly List<(ClientRelease Release, byte[] Package, ClientPackageManifest Manifest, string Sha256)> _releases = [];

    /// <summary>Reads the releases and zips each package folder (with fixed timestamps, so a package keeps its hash).</summary>
    public static ClientReleases Load(string file)
    {
        var result = new ClientReleases();
        var root = Path.GetDirectoryName(Path.GetFullPath(file))!;
        foreach (var release in JsonSerializer.Deserialize<ClientRelease[]>(File.ReadAllText(file), JsonSerializerOptions.Web) ?? [])
        {
            var folder = Path.Combine(root, release.PackageFolder);
            var files = new List<ClientPackageFile>();
            using var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (var path in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
                {
                    var relative = Path.GetRelativePath(folder, path).Replace('\\', '/');
                    var bytes = File.ReadAllBytes(path);
                    var entry = archive.CreateEntry(relative);
                    entry.LastWriteTime = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
                    using (var stream = entry.Open())
                        stream.Write(bytes);
                    files.Add(new ClientPackageFile(relative, bytes.Length, Sha256(bytes), release.SignedFiles.Contains(relative, StringComparer.OrdinalIgnoreCase)));
                }
            }

            var eula = new ClientEulaDisclosure(release.Eula.Revision, release.Eula.RequiresAcceptance, release.Eula.ChangeSummary,
                release.Eula.FullText, Sha256(Encoding.UTF8.GetBytes(release.Eula.FullText)));
            var manifest = new ClientPackageManifest(release.Version, release.RuntimeIdentifier, release.Edition, release.CoordinatorContractVersion,
                files, release.DeploymentMode, eula);
            var package = zip.ToArray();
            result._releases.Add((release, package, manifest, Sha256(package)));
        }

        return result;
    }

    /// <summary>
    /// The newest release for the client's channel, edition, runtime, deployment mode and
    /// coordinator contract, compared with the client's version (no update when none is
    /// published); null when the client's version can't be read.
    /// </summary>
    public ClientUpdatePolicyResponse? GetPolicy(ClientUpdateCheckRequest request, Uri packageBase)
    {
        var latest = _releases
            .Where(item => item.Release.Channel == request.Channel && item.Release.Edition == request.Edition
                && string.Equals(item.Release.RuntimeIdentifier, request.RuntimeIdentifier, StringComparison.OrdinalIgnoreCase)
                && item.Release.DeploymentMode == request.DeploymentMode
                && item.Release.CoordinatorContractVersion == request.CoordinatorContractVersion)
            .OrderByDescending(item => Version.Parse(item.Release.Version))
            .FirstOrDefault();
        if (!Version.TryParse(request.ClientVersion, out var client))
            return null;
        // No release for this client: the client and the coordinator read a policy without an
        // update as "no update".
        if (latest.Release is null)
            return new ClientUpdatePolicyResponse(request.Channel, request.ClientVersion, request.ClientVersion, DateTimeOffset.UnixEpoch,
                IsRequired: false, IsUpdateAvailable: false, Artifact: null!);

        var release = latest.Release;
        var artifact = new ClientUpdateArtifactDescriptor(release.Edition, release.RuntimeIdentifier, new Uri(packageBase, latest.Sha256 + ".zip"),
            latest.Package.Length, latest.Sha256, latest.Manifest, release.DeploymentMode);
        return new ClientUpdatePolicyResponse(release.Channel, release.MinimumVersion, release.Version, release.ReleaseDate,
            IsRequired: client < Version.Parse(release.MinimumVersion),
            IsUpdateAvailable: client < Version.Parse(release.Version),
            artifact);
    }

    public byte[]? GetPackage(string sha256) => _releases.FirstOrDefault(item => item.Sha256 == sha256).Package;

    private static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
}
