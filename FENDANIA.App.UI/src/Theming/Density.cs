/*
 * Attached boolean IsCompact flag, false by default and registered with Inherits, so setting it
 * once on a container applies it to all descendants that do not override it.
 */
using System.Windows;

namespace FENDANIA.App.UI.Theming;

public static class Density
{
    public static readonly DependencyProperty IsCompactProperty =
        DependencyProperty.RegisterAttached(
            "IsCompact",
            typeof(bool),
            typeof(Density),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public static bool GetIsCompact(DependencyObject element)
        => (bool)element.GetValue(IsCompactProperty);

    public static void SetIsCompact(DependencyObject element, bool value)
        => element.SetValue(IsCompactProperty, value);
}
