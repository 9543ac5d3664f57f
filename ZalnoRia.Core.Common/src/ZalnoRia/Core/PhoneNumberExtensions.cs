using System;

namespace ZalnoRia.Core;

public static class PhoneNumberExtensions
{
    /// <summary>
    /// Formats a phone number by stripping out all non-numeric characters, but retaining a leading +
    /// that indicates an international code that shouldn't be changed.
    /// 
    /// You can also specify a country code to fix up
    /// a number that might not include a country code. For non-US locales this will almost always
    /// be required for international support. The count code should be a number without +,
    /// just numbers so eg. 001 for US (default format if not specified), 44 for UK, 49 for Germany etc.
    /// </summary>
    /// <param name="value">Original phone number - can contain formatting</param>
    /// <param name="setCountryCode">Must be numeric (no +): Example: 001 for US, 44 for UK, 49 Germany</param>
    /// <param name="omitPlusPrefix">Removed the + from the front of the formatted result</param>
    /// <returns></returns>
    public static string GetPhoneNumber(this string value, string setCountryCode = null, bool omitPlusPrefix = false)
    {
        // A leading 00 on input longer than 5 characters becomes "+", e.g. "0049 30 1234" gives
        // "+49301234".
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;


        string t = string.Empty;

        // international phone numbers can start with 00 in which case replace with +
        if (value.StartsWith("00", StringComparison.Ordinal) && value.Length > 5)
        {
            value = value.Substring(2);
            t = "+";
        }

        // set international phone number
        if (value.StartsWith('+'))
            t = "+";

        // strip out everything that is not a number from the original phone number
        foreach (var c in value)
        {
            if (char.IsNumber(c))
                t += c;
        }

        // international numbers always start with +
        if (!string.IsNullOrWhiteSpace(setCountryCode))
        {
            // The country code is added only when no + is present, so a national number like "030
            // 1234" with "49" becomes "+490301234"; the leading 0 is not dropped.
            if (!t.StartsWith('+'))
                t = "+" + setCountryCode.Trim() + t;
        }

        // Removing the plus comes last, so it also drops a + added from setCountryCode.
        if (omitPlusPrefix)
            t = t.Replace("+", string.Empty);

        return t;
    }

    /// <summary>
    /// Same as GetPhoneNumber, but for multiple number separated by comma. Converts all numbers in sequence.
    /// </summary>
    /// <param name="value">Comma deliminted phone numbers.</param>
    /// <param name="setCountryCode">Country code if non included in the number. Example: 001 for US, 44 for UK, 49 Germany; Must be numeric (no +)</param>
    /// <param name="omitPlusPrefix">Whether to omit the + prefix</param>
    /// <returns></returns>
    public static string GetPhoneNumbers(this string value, string setCountryCode = null, bool omitPlusPrefix = false)
    {
        string res = string.Empty;

        // A null value throws here. Empty entries are dropped, but entries made only of spaces
        // still produce empty strings.
        string[] nums = value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

        foreach (string num in nums)
            res += GetPhoneNumber(num.Trim(), setCountryCode, omitPlusPrefix) + ", ";

        // Drops the trailing ", " added after the last number.
        if (!string.IsNullOrEmpty(res))
            res = res.Substring(0, res.Length - 2);

        return res;
    }
}
