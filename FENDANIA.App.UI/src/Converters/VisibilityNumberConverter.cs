/*
 * Converts a bound number to Visibility for one-way bindings: Visible when it equals the integer
 * converter parameter, otherwise Hidden, which still reserves layout space; a null value or
 * parameter throws.
 */
using System.Windows;
using System.Windows.Data;
using ZalnoRia.Core;
namespace FENDANIA.App.UI.Converters;
public class VisibilityNumberConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(value);
        ArgumentNullException.ThrowIfNull(parameter);
        int numValue = value.ToInt(0);
        int numParam = parameter.ToInt(0);
        return numValue == numParam ? Visibility.Visible : Visibility.Hidden;
    }
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
