using System.Globalization;

namespace ZalnoRia.Core.Common.Extensions;

public static class ConversionExtensions
{
    /// <summary>The text as a whole number, or 0 when it isn't one.</summary>
    public static long ToInt64(this string? text)
        => long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;
}
