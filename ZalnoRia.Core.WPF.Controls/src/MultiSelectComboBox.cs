using System.Windows;
using System.Windows.Controls;

namespace ZalnoRia.Core.WPF.Controls;

/// <summary>
/// A combo box whose items are checkable <see cref="MultiSelectComboBoxItem"/>s; SelectionSummary
/// lists the checked items, comma-separated, for the closed box to show.
/// </summary>
public class MultiSelectComboBox : ComboBox
{
    public static readonly DependencyProperty SelectionSummaryProperty = DependencyProperty.Register(
        nameof(SelectionSummary), typeof(string), typeof(MultiSelectComboBox), new PropertyMetadata(string.Empty));

    public string SelectionSummary
    {
        get => (string)GetValue(SelectionSummaryProperty);
        set => SetValue(SelectionSummaryProperty, value);
    }

    protected override DependencyObject GetContainerForItemOverride() => new MultiSelectComboBoxItem();

    protected override bool IsItemItsOwnContainerOverride(object item) => item is MultiSelectComboBoxItem;

    internal void UpdateSelectionSummary()
        => SelectionSummary = string.Join(", ", Items.Cast<object>()
            .Where(item => ItemContainerGenerator.ContainerFromItem(item) is MultiSelectComboBoxItem { IsChecked: true }));
}
