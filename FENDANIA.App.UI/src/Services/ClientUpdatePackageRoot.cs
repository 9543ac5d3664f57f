/*
 * Picks the root directory of a client update package: the folder holding the executable for the
 * Portable edition, otherwise the full app base directory.
 */
using FENDANIA.Models.Shared.V1.ClientUpdates;

namespace FENDANIA.App.UI.Services;

public static class ClientUpdatePackageRoot
{
    public static string Resolve(
        ClientEdition edition,
        string clientExecutablePath,
        string appBaseDirectory)
    {
        if (edition == ClientEdition.Portable)
        {
            var executablePath = Path.GetFullPath(clientExecutablePath);
            return Path.GetDirectoryName(executablePath)
                ?? throw new InvalidOperationException("The Portable executable has no package directory.");
        }

        // Trailing separators are trimmed, so a base of C:\App\ yields C:\App.
        return Path
            .GetFullPath(appBaseDirectory)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }
}
