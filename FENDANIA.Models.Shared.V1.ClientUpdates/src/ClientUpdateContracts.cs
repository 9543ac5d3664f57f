using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace FENDANIA.Models.Shared.V1.ClientUpdates;

/// <summary>
/// Describes a signed client update artifact mirrored by the FENDANIA backend.
/// </summary>
/// <param name="Edition">Managed FENDANIA client edition for the artifact.</param>
/// <param name="RuntimeIdentifier">Target .NET runtime identifier.</param>
/// <param name="Url">Download URL for the artifact.</param>
/// <param name="ByteLength">Artifact size in bytes.</param>
/// <param name="Sha256">Lowercase SHA-256 hash of the artifact.</param>
/// <param name="Manifest">Signed package contents allowed by release policy.</param>
public sealed record class ClientUpdateArtifactDescriptor(
    [Required]
    ClientEdition Edition,
    [Required]
    string RuntimeIdentifier,
    [Required]
    Uri Url,
    long ByteLength,
    [Required]
    string Sha256,
    [Required]
    ClientPackageManifest Manifest,
    ClientDeploymentMode? DeploymentMode = null);

/// <summary>
/// Represents backend policy evaluation for a desktop client.
/// </summary>
/// <param name="Channel">Selected release channel.</param>
/// <param name="MinimumVersion">Oldest version allowed to continue running without upgrade.</param>
/// <param name="LatestVersion">Most current version for the channel.</param>
/// <param name="ReleaseDate">UTC release date for <paramref name="LatestVersion"/>.</param>
/// <param name="IsRequired">True when the local client must update before continuing.</param>
/// <param name="IsUpdateAvailable">True when a newer version is published.</param>
/// <param name="Artifact">Artifact descriptor for applying the update.</param>
public sealed record class ClientUpdatePolicyResponse(
    ClientReleaseChannel Channel,
    string MinimumVersion,
    string LatestVersion,
    DateTimeOffset ReleaseDate,
    bool IsRequired,
    bool IsUpdateAvailable,
    ClientUpdateArtifactDescriptor Artifact);

/// <summary>
/// Represents a command rejection when the local client must be upgraded before continuing.
/// </summary>
/// <param name="Code">Stable machine-readable rejection code.</param>
/// <param name="Policy">Policy that required the client upgrade.</param>
public sealed record class ClientUpgradeRequiredResponse(
    string Code,
    ClientUpdatePolicyResponse Policy)
{
    /// <summary>
    /// Stable rejection code for version-gate failures.
    /// </summary>
    public const string UpgradeRequiredCode = "client_upgrade_required";
}

/// <summary>
/// Lists all signed artifacts the backend will serve for a release channel.
/// </summary>
/// <param name="Channel">Selected release channel.</param>
/// <param name="LatestVersion">Most current published version.</param>
/// <param name="ReleaseDate">UTC release date for <paramref name="LatestVersion"/>.</param>
/// <param name="Artifacts">Signed artifacts available for the release channel.</param>
public sealed record class ClientDownloadCatalogResponse(
    ClientReleaseChannel Channel,
    string LatestVersion,
    DateTimeOffset ReleaseDate,
    IReadOnlyList<ClientUpdateArtifactDescriptor> Artifacts);
