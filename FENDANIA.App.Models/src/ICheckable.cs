namespace FENDANIA.App.Models;

/// <summary>
/// A simple interface for multi-selection
/// </summary>
public interface ICheckable
{
	/// <summary>
	/// Whether the item is selected in a multi-selection.
	/// </summary>
	bool IsChecked { get; set; }
}
