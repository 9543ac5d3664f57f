/*
 * Turns a PlatformType value into a fixed display label for WPF data bindings, such as "64 bit"
 * for x64, and supports only the source-to-target direction.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using ZalnoRia.InstalledApps;

namespace FENDANIA.App.UI.Converters
{
    [ValueConversion(typeof(PlatformType), typeof(string))]
    public class PlatformTypeConverter : IValueConverter
    {
        #region IValueConverter Members

        /// <summary>
        /// The culture and parameter arguments are ignored, so the labels come out in English under
        /// every culture.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null and unlisted members give null. A value of any other type throws
            // InvalidCastException.
            return (PlatformType?) value switch
            {
                PlatformType.x86 => "32 bit",
                PlatformType.x64 => "64 bit",
                PlatformType.Itanium => "Itanium",
                _ => null
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A binding that writes the label back to its source ends up here, so use this
            // converter only with OneWay or OneTime bindings.
            throw new NotSupportedException();
        }

        #endregion
    }
}
