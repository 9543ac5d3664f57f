/*
 * Builds the name that scopes one running client: Current reads the Windows user SID and the
 * compiled channel and edition, then hands them to Compose, which picks one of three name shapes.
 * A non-blank end-to-end instance name wins over a UI verification root, and both fall back to the
 * plain channel, edition and SID form, so each user, channel and edition gets its own name.
 */
#pragma warning disable CA1805

using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1.ClientUpdates;

namespace FENDANIA.App.Models;

/// <summary>
/// Defines the authoritative single-instance scopes for the local client surface.
/// </summary>
internal static class ClientInstanceIdentity
{
    private const string UIVerificationRootVariable = "QI_UI_VERIFICATION_ROOT";

    /// <summary>
    /// Gets the root-qualified mutex name for the current Windows user.
    /// </summary>
    public static string Current
    {
        get
        {
            // A missing user SID throws instead of yielding a name that several users could share.
            var sid = WindowsIdentity.GetCurrent().User?.Value
                ?? throw new InvalidOperationException("The current Windows user SID is unavailable.");
            return Compose(
                ClientBuildIdentity.Channel,
                ClientBuildIdentity.Edition,
                sid,
                false,
                null,
                AppVariables.EndToEndInstanceName);
        }
    }

    internal static string Compose(
        ClientReleaseChannel channel,
        ClientEdition edition,
        string userSid,
        bool isDebug,
        string? uiVerificationRoot,
        string? endToEndInstanceName = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userSid);

        // When isDebug is true, "Debug" replaces the channel; Current always passes false.
        var releaseOrDebug = isDebug ? "Debug" : channel.ToString();
        if (!string.IsNullOrWhiteSpace(endToEndInstanceName))
        {
            return $"QuickInstaller.EndToEnd.{endToEndInstanceName}.{releaseOrDebug}.{edition}.{userSid}";
        }

        if (!string.IsNullOrWhiteSpace(uiVerificationRoot))
        {
            // Resolving the full path and trimming a trailing separator make "C:\Root\" and
            // "C:\Root" the same root before hashing.
            var canonicalRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(uiVerificationRoot));
            // Upper-casing makes the hash ignore case, and the first 32 hex characters keep 16 of
            // the digest's 32 bytes.
            var rootHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalRoot.ToUpperInvariant())))[..32];
            return $"QuickInstaller.UIVerification.{releaseOrDebug}.{edition}.{rootHash}.{userSid}";
        }

        return $"QuickInstaller.{releaseOrDebug}.{edition}.{userSid}";
    }
}
