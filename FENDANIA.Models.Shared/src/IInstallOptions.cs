/*
 * Settings contract for running an installer: whether and where to extract, which switches to pass
 * for silent install, update and uninstall, and which exit codes count as success, cancel or
 * reboot. It also lists the processes to close or wait for, and flags for removing old versions
 * and for elevation or attended-only runs. Exit codes here are numeric, while IInstallerType keeps
 * fields of the same names as strings.
 */
using System.Collections.Generic;

namespace FENDANIA.Models.Shared
{
    /// <summary>
    /// Install options for installer deployment and handling in QI.
    /// </summary>
    public interface IInstallOptions
    {
        List<long> CancelExitCodes { get; set; }
        string ExtractPath { get; set; }
        string ExtractToFolder { get; set; }
        string ExtractPassword { get; set; }
        bool ForceClose { get; set; }
        bool ForceCloseOnInstall { get; set; }
        bool ForceUninstall { get; set; }
        bool HideWindow { get; set; }
        string InstFile { get; set; }
        bool IsUnZip { get; set; }
        List<string> KillsProcs { get; set; }
        string PreInstArgs { get; set; }
        /// <summary>
        /// One code, unlike the success and cancel lists.
        /// </summary>
        long RebootExitCode { get; set; }
        bool RestartRequired { get; set; }
        bool RunAsCurrentUser { get; set; }
        bool IsAttendedOnly { get; set; }
        string SilentSwitch { get; set; }
        string UpdateSilentSwitch { get; set; }
        string SilentUninstallSwitch { get; set; }
        bool UninstallMajorVersion { get; set; }
        bool UninstallOldVersions { get; set; }
        List<long> ValidExitCodes { get; set; }
        List<string> WaitForProcessNames { get; set; }
    }
}
