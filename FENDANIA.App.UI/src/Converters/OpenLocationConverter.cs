/*
 * Picks the path to open from two bound strings: the icon location first and the executable
 * second. If the executable's directory matches the icon location by EqualsX, the executable is
 * returned. Otherwise the icon location is returned.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using FENDANIA.App.Web;

namespace FENDANIA.App.UI.Converters;

[ValueConversion(typeof(string[]), typeof(string))]
public class OpenLocationConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values == null)
        {
            return null;
        }

        var iconLocation = values[0] as string ?? string.Empty;
        var exe = values[1] as string ?? string.Empty;

        if (string.IsNullOrEmpty(exe))
        {
            exe = iconLocation;
        }

        // An empty icon location yields null even when an executable is set.
        if (string.IsNullOrEmpty(iconLocation))
        {
            return null;
        }

        var dirName = Path.GetDirectoryName(exe);

        return dirName.EqualsX(iconLocation) ? exe : iconLocation;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        return null;
    }
}
