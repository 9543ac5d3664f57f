/*
 * Attached Placeholder value of any type, null by default; because it is registered with Inherits,
 * setting it on a container gives the same placeholder to every descendant without its own.
 */
using System.Windows;

namespace FENDANIA.App.UI.Theming;

public static class InputAssist
{
    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.RegisterAttached(
            "Placeholder",
            typeof(object),
            typeof(InputAssist),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

    public static object? GetPlaceholder(DependencyObject element)
        => element.GetValue(PlaceholderProperty);

    public static void SetPlaceholder(DependencyObject element, object? value)
        => element.SetValue(PlaceholderProperty, value);
}
