using FENDANIA.App.Models;
using PrivilegedScheduledEdition = FENDANIA.PrivilegedOperations.ScheduledEdition;

namespace FENDANIA.App.UI.Services;

/// <summary>
/// Compile-time setup edition source for the already-selected executable path.
/// It does not inspect installation files or parse metadata.
/// </summary>
public sealed class ClientBuildAutomaticUpdateEditionProvider : IAutomaticUpdateEditionProvider
{
    /// <summary>
    /// The path is checked for blank input but does not affect the result. The edition comes only
    /// from the build flag.
    /// </summary>
    public PrivilegedScheduledEdition GetEdition(string applicationExecutablePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationExecutablePath);
        return ClientBuildIdentity.IsPortable
            ? PrivilegedScheduledEdition.Portable
            : PrivilegedScheduledEdition.Installed;
    }
}
