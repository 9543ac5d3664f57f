using ZalnoRia.Core.Common.InstallPackage;

namespace FENDANIA.Models.Shared;

/// <summary>
/// Installer method and command-line parameters for that method
/// </summary>
public class SWInstallerType : IInstallerType
{
    /// <summary>
    /// The method of installation available for this application, e.g. MSI and InnoSetup
    /// </summary>
    public InstallPackageType InstallerTypeId { get; set; }
    /// <summary>
    /// Command line arguments to supress user interaction and execution progress.
    /// </summary>
    public string? SilentArgs { get; set; }
    /// <summary>
    /// Command line arguments to execute the installed version's uninstaller.
    /// Usually matches version being installed.
    /// </summary>
    public string? SilentUninstallArgs { get; set; }
    /// <summary>
    /// Semicolon separated list of exit codes that indicate successful user cancellation.
    /// Usally contains zero(0).
    /// </summary>
    public string? CancelExitCodes { get; set; }
    /// <summary>
    /// Semicolon separated list of exit codes that are all considered successful exit codes.
    /// Usually contains zero(0).
    /// </summary>
    public string? ValidExitCodes { get; set; }
    /// <summary>
    /// Exit code value used when a proccess needs to request a reboot.
    /// </summary>
    public long RebootExitCode { get; set; }
}
/// <summary>
/// Classification that backend assigns to installed applications 
/// </summary>
public class SWLicenseType
{
    /// <summary>
    /// Identifier of the license classification
    /// </summary>
    public LicenseTypeEnum LicenseTypeId { get; set; }
    /// <summary>
    /// For display purpose
    /// </summary>
    public string Name { get; set; }
    /// <summary>
    /// For potential future use sorting from backend.
    /// </summary>
    public short SortOrder { get; set; }
    /// <summary>
    /// For clarification
    /// </summary>
    public string Description { get; set; }
}
