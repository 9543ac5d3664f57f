/*
 * Backed by short with explicit values, so each member's number stays fixed.
 */
namespace FENDANIA.App.Models;

public enum SearchWebType : short
{
	Google = 0,
	ProcessLibrary = 1,
	ShouldIRemoveIt = 2
}
