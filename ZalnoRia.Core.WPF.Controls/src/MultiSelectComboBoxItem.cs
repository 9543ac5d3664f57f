/*
 * Item container for a MultiSelectComboBox whose IsChecked changes make the owning combo box
 * refresh its selection summary.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalnoRia.Core.WPF.Controls;

public class MultiSelectComboBoxItem : ContentControl
{
    static MultiSelectComboBoxItem()
    {
        // Two-way by default, so a binding on IsChecked writes checkbox toggles back to the source
        // without Mode=TwoWay.
        IsCheckedProperty = DependencyProperty.Register(
            nameof(IsChecked), typeof(bool), typeof(MultiSelectComboBoxItem),
            new FrameworkPropertyMetadata(false,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnIsCheckedChanged));

        DefaultStyleKeyProperty.OverrideMetadata(typeof(MultiSelectComboBoxItem),
            new FrameworkPropertyMetadata(typeof(MultiSelectComboBoxItem)));
    }

    public static readonly DependencyProperty IsCheckedProperty;

    public bool IsChecked
    {
        get => (bool)GetValue(IsCheckedProperty);
        set => SetValue(IsCheckedProperty, value);
    }

    private static void OnIsCheckedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Items not generated as containers of a MultiSelectComboBox find no parent and change
        // without any refresh.
        if (ItemsControl.ItemsControlFromItemContainer(d) is MultiSelectComboBox parent)
        {
            parent.UpdateSelectionSummary();
        }
    }
}
