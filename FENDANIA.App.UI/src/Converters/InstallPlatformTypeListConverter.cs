/*
 * Turns a collection of InstallPlatformType values into a list of display strings, one per item,
 * sorted by enum value and formatted by ToPlatformString with AddBit. A single value returns one
 * string. A string input is matched against the enum names and returns the enum value. A null
 * input returns an empty string, not an empty list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using FENDANIA.Models.Shared;

namespace FENDANIA.App.UI.Converters;

[ValueConversion(typeof(IEnumerable<InstallPlatformType>), typeof(IEnumerable<string>))]
public class InstallPlatformTypeListConverter : IValueConverter
{
    public InstallPlatformTypeListConverter()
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
            var sorted = list.OrderBy(x => x).ToList();
            // The capacity is preset to the sorted count because exactly one string is added for
            // each item.
            var result = new List<string>(sorted.Count);
            result.AddRange(sorted.Select(s => s.ToPlatformString(AddBit)));
            return result;
        }

        if (value is string langString)
        {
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
