/*
 * Attached boolean IsBusy flag, false by default and registered with Inherits, so a value set on a
 * container flows to every descendant that does not set its own.
 */
using System.Windows;

namespace FENDANIA.App.UI.Theming;

public static class BusyAssist
{
    public static readonly DependencyProperty IsBusyProperty =
        DependencyProperty.RegisterAttached(
            "IsBusy",
            typeof(bool),
            typeof(BusyAssist),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public static bool GetIsBusy(DependencyObject element)
        => (bool)element.GetValue(IsBusyProperty);

    public static void SetIsBusy(DependencyObject element, bool value)
        => element.SetValue(IsBusyProperty, value);
}
