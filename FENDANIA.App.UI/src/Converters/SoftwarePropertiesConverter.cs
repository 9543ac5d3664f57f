/*
 * Turns a nullable boolean flag into a label chosen by the AdditionalTextType parameter. True
 * gives that type's word, while false, null or an unlisted type gives an empty string. Conversion
 * back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace FENDANIA.App.UI.Converters;

/// <summary>
///     The additional text type.
/// </summary>
public enum AdditionalTextType
{
    /// <summary>
    ///     The beta.
    /// </summary>
    Beta = 0,

    /// <summary>
    ///     The msi.
    /// </summary>
    Msi,

    /// <summary>
    ///     The portable.
    /// </summary>
    Portable
}

[ValueConversion(typeof(bool?), typeof(string))]
public class SoftwarePropertiesConverter : IValueConverter
{
    #region IValueConverter Members

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var additionalType =
            (AdditionalTextType?) parameter ??
            throw new ArgumentNullException(nameof(parameter), "Missing parameter of type AdditionalTextType");
        // The value must be a bool or null, and any other type throws on this cast.
        var outputValue = (bool?) value;

        // For example, parameter Msi with value true gives "Msi", and the same parameter with
        // false or null gives an empty string.
        return additionalType switch
        {
            AdditionalTextType.Beta => outputValue == true ? "Beta" : string.Empty,
            AdditionalTextType.Msi => outputValue == true ? "Msi" : string.Empty,
            AdditionalTextType.Portable => outputValue == true ? "Portable" : string.Empty,
            _ => string.Empty,
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    #endregion
}
