/*
 * Builds the command-line switch for an install. It starts from the machine or current-user switch
 * and adds the silent switch when asked. For example, SwitchLM "/norestart" with SilentSwitch "/S"
 * gives "/norestart /S".
 */
namespace FENDANIA.Models.Shared;

public static class InstallPackageOptionsExtensions
{
	public static string GetInstallSwitch( this InstallPackageOptions options, bool isSilent, bool isCurrentUser, bool isUpdate )
	{
		if( options.IsSilentDisabled ) return string.Empty;

		var switchVerbose = isCurrentUser ? options.SwitchCU : options.SwitchLM;

		var silentSwitch = options.SilentSwitch;
		if( isUpdate && !string.IsNullOrWhiteSpace( options.UpdateSilentSwitch ) ) { silentSwitch = options.UpdateSilentSwitch; }

		if( isSilent ) switchVerbose = switchVerbose + " " + silentSwitch;

		switchVerbose = switchVerbose?.Trim();

		// A lone "/" or "-" left after trimming carries no switch, so it is dropped.
		if( switchVerbose == "/" || switchVerbose == "-" ) switchVerbose = string.Empty;

		return switchVerbose ?? string.Empty;
	}
}
