using System.Windows;
using System.Windows.Media.Imaging;

namespace FENDANIA.App.Models;

/// <summary>
/// Interface for objects with a checkbox and an icon - usually for multi-selection
/// </summary>
public interface IAppIconChecked : ICheckable
{
    /// <summary>
    /// The icon shown next to the checkbox.
    /// </summary>
    BitmapSource AppIcon { get; }
    /// <summary>
    /// Lets the view hide the icon.
    /// </summary>
    Visibility AppIconVisible { get; }
}
