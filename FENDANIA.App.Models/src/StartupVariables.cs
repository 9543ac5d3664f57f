/*
 * Uppercase string constants naming startup variables; being const, their values are compiled into
 * callers.
 */
namespace FENDANIA.App.Models;

public static class StartupVariables
{
	public const string CHECK_APP_UPDATES = "CHECKAPPUPDATES";
	public const string INSTALLED = "INSTALLED";
	public const string PORTABLE = "PORTABLE";
	public const string MINIMIZED = "MINIMIZED";
	public const string UNINSTALL = "UNINSTALL";
}
