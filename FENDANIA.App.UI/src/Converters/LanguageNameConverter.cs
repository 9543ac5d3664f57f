using System;
using System.Globalization;
using System.Windows.Data;

namespace FENDANIA.App.UI.Converters;

[ValueConversion(typeof(CultureInfo), typeof(string))]
public class LanguageNameConverter : IValueConverter
{
    /// <summary>
    /// Gets or sets the default language in case of null as a language name.
    /// </summary>
    public CultureInfo DefaultLanguage { get; set; }

    /// <summary>
    /// Converts the supplied culture to a language name.
    /// </summary>
    /// <param name="value">The value produced by the binding source.</param>
    /// <param name="targetType">The type of the binding target property (string).</param>
    /// <param name="parameter">Not used.</param>
    /// <param name="culture">The converter culture.</param>
    /// <returns>
    /// The language name defined by <see cref="CultureInfo.EnglishName"/>
    /// -or-
    /// an empty string if neither a culture nor a default language is available.
    /// </returns>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Any value that is not a CultureInfo, null included, falls back to DefaultLanguage.
        var cultureCode = value as CultureInfo ?? DefaultLanguage;

        if (cultureCode == null)
        {
            return string.Empty;
        }

        // The English name ignores both the converter culture and the UI culture. For example,
        // de-DE always shows "German (Germany)".
        return cultureCode.EnglishName;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
