/*
 * Validation predicates for strings: regex syntax, email addresses, URLs, phone numbers,
 * backslash-separated domain accounts and full names. Each returns false on null or empty input,
 * except IsValidUrl when isRequired is false. The phone check relies on IsNumericOnly from
 * StringExtensions.
 */
using System;
using System.Text.RegularExpressions;
using System.Diagnostics.CodeAnalysis;

namespace ZalnoRia.Core
{
    public static class StringValidationExtensions
    {
        /// <summary>
        /// Match timeout of 20 seconds, used only by IsValidRegex.
        /// </summary>
        private static readonly TimeSpan RegExTimeout = new TimeSpan(0, 0, 20);
        /// <summary>
        /// Regex to Validate Email Address
        /// </summary>
        private static readonly Regex EmailRegex = new Regex("^[\\w-\\.]+@([\\w-]+\\.)+[\\w-]{2,4}$");

        /// <summary>
        /// Compiles a regex and returns true if valid. 
        /// </summary>
        /// <param name="pattern"></param>
        /// <returns></returns>
        public static bool IsValidRegex(this string pattern)
        {
            if (string.IsNullOrEmpty(pattern))
            {
                return false;
            }
            try
            {
                // Matching against the empty string forces the pattern to be parsed; a parse error
                // or a timeout lands in the catch and yields false.
                Regex.Match(string.Empty, pattern, RegexOptions.None, RegExTimeout);
            }
            catch (Exception) // ArgumentException, etc
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Blank input fails before the regex runs, and EmailRegex is anchored at both ends.
        /// </summary>
        public static bool IsValidEmailAddress([NotNullWhen(true)] this string? text)
        {
            return !string.IsNullOrWhiteSpace(text) && EmailRegex.IsMatch(text);
        }

        public static bool IsValidUrl([NotNullWhen(true)] this string? url, bool isRequired = true)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(url))
                {
                    return !isRequired;
                }
                var uri = new Uri(url, UriKind.RelativeOrAbsolute);
                if (!uri.IsAbsoluteUri && url.StartsWithX("www."))
                {
                    return true;
                }
                return uri.IsAbsoluteUri;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// One leading '+' is dropped; the rest must be at least five characters, all digits.
        /// Example: "+12345" passes, "123-45" fails.
        /// </summary>
        public static bool IsValidPhoneNumber([NotNullWhen(true)] this string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            var test = text.Trim();
            if (test.StartsWith('+'))
            {
                test = test.Substring(1);
            }
            return test.Length >= 5 && test.IsNumericOnly();
        }

        public static bool IsValidDomainAccount([NotNullWhen(true)] this string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            return text.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).Length == 2;
        }

        /// <summary>
        /// At least two space-separated words are needed.
        /// </summary>
        public static bool IsValidFullName([NotNullWhen(true)] this string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            return text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length > 1;
        }
    }
}
