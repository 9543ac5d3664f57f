/*
 * Turns InstallPlatformType values into display text. A collection becomes one comma-separated
 * string in enum order, and a single value becomes its ToPlatformString form, with AddBit passed
 * through in both cases. A string input is instead matched against the enum names, and the
 * matching enum value is returned. AllTypes is filled once per converter instance in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using FENDANIA.Models.Shared;

namespace FENDANIA.App.UI.Converters;

[ValueConversion(typeof(InstallPlatformType), typeof(string))]
public class InstallPlatformTypeConverter : IValueConverter
{
    public InstallPlatformTypeConverter()
    {
        AllTypes = Enum.GetValues(typeof(InstallPlatformType)
            ).Cast<InstallPlatformType
            >().Select(e => e).ToList();
    }

    public bool AddBit { get; set; }

    protected List<InstallPlatformType> AllTypes { get; private set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value == null)
        {
            return string.Empty;
        }

        if (value is IEnumerable<InstallPlatformType> list)
        {
            list = list.OrderBy(x => x).ToList();
            // Each item is prefixed with ", " and the leading separator is trimmed afterwards, so
            // items A and B give "A, B" and an empty list gives an empty string.
            var result = list.Aggregate(string.Empty, 
                (result, next) => result + ", " + next.ToPlatformString(AddBit)
            ).TrimStart(' ', ',');
            return result;
        }

        if (value is string langString)
        {
            // When no enum name matches the string, the enum's default value is returned.
            var item = AllTypes.SingleOrDefault(x => x.ToString() == langString);
            return item;
        }

        return ((InstallPlatformType) value).ToPlatformString(AddBit);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
