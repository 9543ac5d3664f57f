/*
 * Apply results, which keep cancellation by the installer apart from cancellation by the user.
 */
namespace FENDANIA.App.UI.Services;

public enum AppPackageApplyResult
{
    Completed,
    Failed,
    InstallerCancelled,
    UserCancelled
}
