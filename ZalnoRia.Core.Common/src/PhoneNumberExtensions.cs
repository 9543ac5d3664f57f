public static class PhoneNumberExtensions
{
    /// <summary>
    /// Returns phone number that can be easily used for API calls.
    /// </summary>
    /// <param name="value">Phone number.</param>
    /// <param name="setCountryCode">If specified and no country code is setup for number, this will add it as number prefix with + sign.</param>
    /// <param name="omitPlusPrefix">Omits + sign from beginning of number. In some cases you may want to use number without plus.</param>
    /// <returns>Standardized phone number.</returns>
    public static string GetPhoneNumber(this string value, string? setCountryCode = null, bool omitPlusPrefix = false)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        string result = string.Empty;

        // The length check keeps short numbers starting with "00" from being taken as an
        // international prefix.
        if (value.StartsWith("00") && value.Length > 5)
        {
            value = value.Substring(2);
            result = "+";
        }
        else if (value.StartsWith("+"))
        {
            result = "+";
        }

        // Only digits are kept, so spaces, dashes and brackets disappear; "+1 (555) 010" gives
        // "+1555010".
        foreach (char ch in value)
        {
            if (char.IsNumber(ch))
            {
                result += ch;
            }
        }

        // The country code is added only when no "+" was found, so numbers already in
        // international form keep their own code.
        if (!string.IsNullOrWhiteSpace(setCountryCode) && !result.StartsWith("+"))
        {
            result = "+" + setCountryCode.Trim() + result;
        }

        if (omitPlusPrefix)
        {
            result = result.Replace("+", string.Empty);
        }

        return result;
    }

    public static string GetPhoneNumbers(this string value, string? setCountryCode = null, bool omitPlusPrefix = false)
    {
        string result = string.Empty;
        foreach (var item in value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            result += item.Trim().GetPhoneNumber(setCountryCode, omitPlusPrefix) + ", ";
        }

        if (!string.IsNullOrEmpty(result))
        {
            // This removes the final ", " separator; an input of only commas returns an empty
            // string.
            result = result.Substring(0, result.Length - 2);
        }

        return result;
    }
}
