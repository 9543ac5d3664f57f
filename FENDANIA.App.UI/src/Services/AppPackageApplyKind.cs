/*
 * Two ways a package is applied: through an installer or as a portable app.
 */
namespace FENDANIA.App.UI.Services;

public enum AppPackageApplyKind
{
    Installer,
    Portable
}
