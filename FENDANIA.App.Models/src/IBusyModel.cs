using System.Windows;

namespace FENDANIA.App.Models;

/// <summary>
/// Interface for view models that support a "busy" state
/// </summary>
public interface IBusyModel
{
	/// <summary>
	/// The busy property
	/// </summary>
	bool IsBusy { get; set; }

	/// <summary>
	/// The opposite of <see cref="IBusyModel.IsBusy"/>
	/// </summary>
	bool IsNotBusy { get; }

	/// <summary>
	/// The busy visibility (bound to IsVisible)
	/// </summary>
	Visibility IsBusyVisible { get; }

	/// <summary>
	/// The inverted busy visibility (bound to IsVisible)
	/// </summary>
	Visibility IsBusyInvisible { get; }
}
