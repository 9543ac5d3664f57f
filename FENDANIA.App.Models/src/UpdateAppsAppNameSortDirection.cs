namespace FENDANIA.App.Models;

/// <summary>
/// The sort direction for the app name column.
/// </summary>
public enum UpdateAppsAppNameSortDirection
{
	/// <summary>
	/// Sort from A to Z when the name column is sorted.
	/// </summary>
	Ascending,

	/// <summary>
	/// Sort from Z to A when the name column is sorted.
	/// </summary>
	Descending
}
