namespace FENDANIA.App.Models;

/// <summary>
/// User preference for the application's color scheme.
/// </summary>
public enum ThemeColorMode
{
	/// <summary>
	/// Follow Windows usually app mode.
	/// </summary>
	System,

	/// <summary>
	/// Always use light theme ("Hellmodus").
	/// </summary>
	Light,

	/// <summary>
	/// Always use dark theme.
	/// </summary>
	Dark
}
