/*
 * Decides from an optional path and a name whether an application is a current-user install.
 */
using FENDANIA.Models.Shared.V1;

namespace FENDANIA.App.UI.Services;

public interface IQuickInstallerInstallScopeResolver
{
    bool IsCurrentUserInstall(
        string? applicationPath,
        string applicationName);
}
