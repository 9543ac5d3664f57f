/*
 * Maps an IgnoreUpdate to whether its IgnoreType equals the IgnoreVersionType passed as the
 * converter parameter, so each binding checks one option. Conversion back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using FENDANIA.App.Models;

namespace FENDANIA.App.UI.Converters
{
    [ValueConversion(typeof(IgnoreVersionType), typeof(Boolean))]
    public class IgnoreVersionTypeBoolConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value yields false instead of throwing.
            if (value == null) return false;
            var item = value as IgnoreUpdate ?? throw new InvalidCastException($"Cannot cast converter value {value!.GetType()} to {nameof(IgnoreUpdate)}.");
            // A missing parameter throws, and a parameter of any other type fails the cast.
            var type = (IgnoreVersionType?) parameter ?? throw new ArgumentNullException(nameof(parameter), "Missing parameter of type IgnoreVersionType");
            return item.IgnoreType == type;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
