/*
 * What an operation intends for an installed app; None is default.
 */
namespace FENDANIA.App.Models;

public enum InstalledAppOperationIntent
{
	None,
	InstallOrUpdate,
	ExplicitUninstall
}
