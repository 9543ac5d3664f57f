/*
 * Holds the settings for installing, updating and uninstalling a package: silent switches,
 * exit-code lists, processes to kill or wait for, archive extraction, and reboot or force-close
 * flags. The four list properties are backed by fields that the constructor sets to empty lists.
 * Their getters return an empty list when a field has been set to null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.ComponentModel;
namespace FENDANIA.Models.Shared.V1;

public class InstallPackageOptions : IInstallOptions
{
    private List<long>? validExitCodes;
    private List<long>? cancelExitCodes;
    private List<string>? killsProcs;
    private List<string>? waitForProcessNames;

    public InstallPackageOptions() { 
        validExitCodes = new(0);
        cancelExitCodes = new(0);
        waitForProcessNames = new(0);
        killsProcs = new(0);
    }

    #region Visible to user in app config UI
    [Description("Kill Processes (Pre/Post)")]
    public List<string>? KillsProcs { get => killsProcs ?? new(0); set => killsProcs = value; }
    public string? SilentSwitch { get; set; }
    public string? UpdateSilentSwitch { get; set; }
    public string? SilentUninstallSwitch { get; set; }
    public UninstallArgumentMode SilentUninstallArgumentMode { get; set; }
    /// <summary>
    /// The JSON name differs from the property name, so serialized data carries this flag as
    /// isSilentDisabled.
    /// </summary>
    [JsonPropertyName("isSilentDisabled")]
    public bool IsAttendedOnly { get; set; }
    [Description("Wait For Processes")]
    public List<string>? WaitForProcessNames { get => waitForProcessNames ?? new(0); set => waitForProcessNames = value; }
    public List<long>? ValidExitCodes { get => validExitCodes ?? new(0); set => validExitCodes = value; }
    public List<long>? CancelExitCodes { get => cancelExitCodes ?? new(0); set => cancelExitCodes = value; }
    public long RebootExitCode { get; set; }
    public bool RestartRequired { get; set; }
    public bool IsUnZip { get; set; }
    public bool RunAsCurrentUser { get; set; }
    public string? ExtractToFolder { get; set; }
    public string? ExtractPath { get; set; }
    public string? InstFile { get; set; }
    public string? PreInstArgs { get; set; }
    public string? ExtractPassword { get; set; }
    public bool ForceClose { get; set; }
    public bool ForceUninstall { get; set; }
    public bool ForceCloseOnInstall { get; set; }
    public bool UninstallOldVersions { get; set; }
    public bool HideWindow { get; set; }
    public bool UninstallMajorVersion { get; set; }
    #endregion
}
