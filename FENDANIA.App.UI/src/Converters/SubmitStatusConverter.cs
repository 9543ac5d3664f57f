/*
 * One-way converter that turns a submit status into display text for bindings. A status outside
 * the five listed cases yields null, and converting back always throws.
 */
namespace FENDANIA.App.UI.Converters;

using ZalnoRia.Core.WPF;

using FENDANIA.Models.Shared;

using System.Globalization;
using System.Windows.Data;

[ValueConversion(typeof(SubmitStatusEnum), typeof(string))]
public class SubmitStatusConverter : IValueConverter {
    public object? Convert(object? value, Type? targetType, object? parameter, CultureInfo? culture) {
        // A null value becomes the enum's zero value here. A boxed value of any other type throws
        // on the cast.
        var submitStatusEnum = ((SubmitStatusEnum?)value).GetValueOrDefault();
        return submitStatusEnum switch {
            SubmitStatusEnum.Undefined => "Not submitted",
            SubmitStatusEnum.Submitted => "Submitted - Not processed",
            SubmitStatusEnum.Processing => "In Process",
            SubmitStatusEnum.Processed => "Completed",
            SubmitStatusEnum.Rejected => "Rejected",
            _ => null
        };
    }

    public object? ConvertBack(object? value, Type? targetType, object? parameter, CultureInfo? culture) {
        throw new NotSupportedException();
    }
}
