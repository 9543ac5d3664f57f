/*
 * Per-installer-type defaults keyed by InstallPackageType: silent switches, exit-code lists held
 * as strings, and one numeric reboot code.
 */
using ZalnoRia.Core.Common.InstallPackage;

namespace FENDANIA.Models.Shared;

public interface IInstallerType
{
    InstallPackageType InstallerTypeId { get; set; }
    string SilentArgs { get; set; }
    string SilentUninstallArgs { get; set; }
    string CancelExitCodes { get; set; }
    string ValidExitCodes { get; set; }
    long RebootExitCode { get; set; }
}
