/*
 * Gives the client's code directory: the runtime base directory normally, or the executable's
 * folder in portable builds, throwing if no process path exists.
 */
using FENDANIA.App.Models;
using System.IO;

namespace FENDANIA.App.UI.Services;

public static class ClientProductCodeRoot
{
    public static string Current
        => !ClientBuildIdentity.IsPortable
            ? AppContext.BaseDirectory
            : Path.GetDirectoryName(Environment.ProcessPath)
              ?? throw new InvalidOperationException(
                  "The QuickInstaller executable path is unavailable.");
}
