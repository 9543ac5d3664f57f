using System.Windows;
using System.Windows.Controls.Primitives;

namespace FENDANIA.App.Controls;

public static class FrameworkElementExtensions
{
    /// <summary>Opens the element's context menu at the element, as a right click would.</summary>
    public static void PopupContextMenu(this FrameworkElement element)
    {
        if (element.ContextMenu is not { } menu)
        {
            return;
        }
        menu.PlacementTarget = element;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }
}
