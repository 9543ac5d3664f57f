/*
 * Holds the switches, exit-code rules and process lists used to run one installer package.
 * SwitchLM or SwitchCU, plus SilentSwitch or UpdateSilentSwitch, feed GetInstallSwitch.
 * SWInstaller reads ValidExitCodes, CancelExitCodes and RebootExitCode to judge an exit code.
 */
using ZalnoRia.Core.Common.InstallPackage;
using System.ComponentModel;

namespace FENDANIA.Models.Shared;

public class InstallPackageOptions : IInstallOptions
{
	#region Private variables
	private List<long>? validExitCodes = new( 0 );
	private List<long>? cancelExitCodes = new( 0 );
	private List<string>? killsProcs = new( 0 );
	private List<string>? waitForProcessNames = new( 0 );
	#endregion

	public string? SilentSwitch { get; set; }
	/// <summary>
	/// GetInstallSwitch uses this instead of SilentSwitch for updates, but only when it is not
	/// blank.
	/// </summary>
	public string? UpdateSilentSwitch { get; set; }
	public string? SilentUninstallSwitch { get; set; }
	public bool IsSilentDisabled { get; set; }
	/// <summary>The wire name of <see cref="IsSilentDisabled"/>.</summary>
	public bool IsAttendedOnly { get => IsSilentDisabled; set => IsSilentDisabled = value; }
	/// <summary>
	/// GetInstallSwitch picks SwitchCU for a current-user install and SwitchLM otherwise.
	/// </summary>
	public string? SwitchLM { get; set; }
	public string? SwitchCU { get; set; }
	public string? UninstallSwitchLM { get; set; }
	public string? UninstallSwitchCU { get; set; }

	[Description( "Wait For Processes" )]
	public List<string> WaitForProcessNames
	{
		get => waitForProcessNames ?? new List<string>( 0 );
		set => waitForProcessNames = value;
	}
	/// <summary>
	/// When this list is empty, SWInstaller treats only exit code 0 as success.
	/// </summary>
	public List<long> ValidExitCodes
	{
		get => validExitCodes ?? new List<long>( 0 );
		set => validExitCodes = value;
	}
	/// <summary>
	/// A code here counts as a cancel only when it is not also a valid exit code.
	/// </summary>
	public List<long> CancelExitCodes
	{
		get => cancelExitCodes ?? new List<long>( 0 );
		set => cancelExitCodes = value;
	}
	[Description( "Kill Processes (Pre/Post)" )]
	public List<string> KillsProcs
	{
		get => killsProcs ?? new List<string>( 0 );
		set => killsProcs = value;
	}

	/// <summary>
	/// Zero turns reboot detection off in SWInstaller.IsRebootRequired.
	/// </summary>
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
}
