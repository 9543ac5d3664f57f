/*
 * Update-ignore rules; RememberedState falls back to None when none is stored.
 */
namespace FENDANIA.App.Models;

public enum IgnoreVersionType
{
	None,
	All,
	UntilNextMajor,
	UntilNextMinor,
	Current,
	Beta
}
