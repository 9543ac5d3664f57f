using System.Globalization;

namespace FENDANIA.App.UI.Behaviors;

/// <summary>
/// The text rules of <see cref="TextBoxInputBehavior"/>: whole numbers are plain invariant digits kept within
/// their bounds; times are a time of day to the minute, shown in the culture's short time pattern.
/// </summary>
internal static class TextBoxInputCodec
{
    private const int MinutesPerDay = 24 * 60;

    /// <summary>
    /// True for non-empty text of the ASCII digits 0-9 only; null, empty text, signs and separators give false.
    /// </summary>
    public static bool ContainsOnlyDecimalDigits(string? text)
        => !string.IsNullOrEmpty(text) && text.All(char.IsAsciiDigit);

    /// <summary>
    /// Parses an invariant integer, surrounding white space allowed; false when it does not parse or lies outside
    /// <paramref name="minimum"/>..<paramref name="maximum"/>.
    /// </summary>
    public static bool TryParseInteger(string? text, int minimum, int maximum, out int value)
        => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) &&
           value >= minimum && value <= maximum;

    /// <summary>
    /// Parses a time of day in the culture (its short time pattern, else any time the culture reads) and puts it
    /// on the date of <paramref name="current"/>, keeping its kind; a date in the text is not taken.
    /// </summary>
    public static bool TryParseTime(string? text, CultureInfo culture, DateTime current, out DateTime value)
    {
        value = current;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        const DateTimeStyles styles = DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.NoCurrentDateDefault;
        if (!DateTime.TryParseExact(text, GetMinuteTimePattern(culture), culture, styles, out DateTime parsed) &&
            !DateTime.TryParse(text, culture, styles, out parsed))
        {
            return false;
        }

        value = current.Date + new TimeSpan(parsed.Hour, parsed.Minute, 0);
        return true;
    }

    /// <summary>
    /// Adds <paramref name="delta"/> to <paramref name="current"/> and keeps the result within the bounds, without
    /// overflowing.
    /// </summary>
    public static int StepInteger(int current, int delta, int minimum, int maximum)
        => (int)Math.Clamp((long)current + delta, minimum, Math.Max(minimum, maximum));

    /// <summary>
    /// Moves the time of day by <paramref name="deltaMinutes"/> minutes, wrapping round midnight, so the date
    /// stays; seconds are dropped.
    /// </summary>
    public static DateTime StepTime(DateTime current, int deltaMinutes)
    {
        int minutes = (int)(((long)current.Hour * 60 + current.Minute + deltaMinutes) % MinutesPerDay);
        if (minutes < 0)
        {
            minutes += MinutesPerDay;
        }

        return current.Date.AddMinutes(minutes);
    }

    /// <summary>Plain invariant digits, so the text passes the digit filter again.</summary>
    public static string FormatInteger(int value) => value.ToString(CultureInfo.InvariantCulture);

    public static string FormatTime(DateTime value, CultureInfo culture)
        => value.ToString(GetMinuteTimePattern(culture), culture);

    /// <summary>The culture's short time pattern: hours and minutes, with its separator and AM/PM marker.</summary>
    public static string GetMinuteTimePattern(CultureInfo culture) => culture.DateTimeFormat.ShortTimePattern;

    /// <summary>Every minute of a day, formatted as <see cref="FormatTime"/> shows it.</summary>
    public static IEnumerable<string> GetFormattedMinuteTimes(CultureInfo culture)
    {
        var day = new DateTime(2000, 1, 1);
        return Enumerable.Range(0, MinutesPerDay).Select(minute => FormatTime(day.AddMinutes(minute), culture));
    }
}
