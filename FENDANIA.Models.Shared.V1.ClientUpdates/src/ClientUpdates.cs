/*
 * Defines the records for a client update check and for a client package's manifest, including an
 * end-user licence disclosure that checks its own integrity. IsValid on the disclosure checks the
 * revision format, text sizes and control characters, and recomputes the SHA-256 of FullText's
 * UTF-8 bytes to compare with ContentSha256.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace FENDANIA.Models.Shared.V1.ClientUpdates;

public sealed record ClientEulaDisclosure(
    [property: JsonRequired] string Revision,
    [property: JsonRequired] bool RequiresAcceptance,
    [property: JsonRequired] string ChangeSummary,
    [property: JsonRequired] string FullText,
    [property: JsonRequired] string ContentSha256)
{
    /// <summary>
    /// Upper bound on FullText's UTF-8 byte count, 128 KiB (128 × 1024).
    /// </summary>
    public const int MaximumTextBytes = 131_072;

    /// <summary>
    /// Not serialized; lowercasing the hash makes tokens from upper- or lowercase hex equal, e.g.
    /// "r1:ab12…".
    /// </summary>
    [JsonIgnore]
    public string AcceptanceToken => $"{Revision}:{ContentSha256.ToLowerInvariant()}";

    public bool IsValid()
    {
        // Checks short-circuit left to right; tab, newline and carriage return are the only
        // control characters allowed, and the hash comparison ignores case.
        return Revision is { Length: > 0 and <= 64 } &&
               Regex.IsMatch(
                   Revision,
                   "\\A[A-Za-z0-9][A-Za-z0-9._-]*\\z",
                   RegexOptions.CultureInvariant) &&
               !string.IsNullOrWhiteSpace(ChangeSummary) &&
               Encoding.UTF8.GetByteCount(ChangeSummary) <= 1_024 &&
               !string.IsNullOrWhiteSpace(FullText) &&
               Encoding.UTF8.GetByteCount(FullText) <= MaximumTextBytes &&
               !FullText.Any(
                   static character => char.IsControl(character) &&
                                       character is not ('\t' or '\n' or '\r')) &&
               ContentSha256 is { Length: 64 } &&
               ContentSha256.Equals(
                   Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(FullText))),
                   StringComparison.OrdinalIgnoreCase);
    }
}

public sealed record ClientUpdateCheckRequest(
    [Required] string ClientVersion,
    [Required] ClientReleaseChannel Channel,
    [Required] ClientEdition Edition,
    [Required] string RuntimeIdentifier,
    [Range(1, int.MaxValue)] int CoordinatorContractVersion,
    ClientDeploymentMode? DeploymentMode = null);

/// <summary>
/// Eula defaults to null! so it may follow the optional DeploymentMode.
/// </summary>
public sealed record ClientPackageManifest(
    [Required] string PackageVersion,
    [Required] string RuntimeIdentifier,
    [Required] ClientEdition Edition,
    [Range(1, int.MaxValue)] int CoordinatorContractVersion,
    [Required] IReadOnlyList<ClientPackageFile> Files,
    ClientDeploymentMode? DeploymentMode = null,
    [Required] ClientEulaDisclosure Eula = null!);

public sealed record ClientPackageFile(
    [Required] string RelativePath,
    long ByteLength,
    [Required] string Sha256,
    bool RequiresAuthenticode = false);
