/*
 * Extension methods for string handling: comparison and search helpers, trimming, removal and
 * substring extraction, word matching, connection-string masking, XML and HTML escaping,
 * splitting, loose attribute and file-name extraction from HTML and URLs, and a printable-ASCII
 * check. Methods ending in X that take caseSensitive map true to InvariantCulture and false to
 * CurrentCultureIgnoreCase. ContainsX, the IndexOfAnyX overloads and RemoveX search through
 * IndexOfX, and the list membership test compares through EqualsX. GetAttributeValue and
 * GetFileNameFromUrl chain the substring helpers. The class keeps no mutable state; its two fields
 * are a constant character and a digit-only regex.
 */
using System;
using System.Linq;
using System.Web;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace ZalnoRia.Core
{
    public static class StringExtensions
    {
        /// <summary>
        /// Double-quote character that TrimApostrophe strips from both ends.
        /// </summary>
        private const char quote = '\"';

        #region Regular String

        /// <summary>
        /// The NotNullWhen attribute lets callers use text without a further null check after a
        /// true result.
        /// </summary>
        public static bool IsNotNullOrWhiteSpace([NotNullWhen(true)] this string? text) => !string.IsNullOrWhiteSpace(text);

        #region EqualsX

        public static bool EqualsX(this string source, string value)
        {
            return EqualsX(source, value, false);
        }

        /// <summary>
        /// Null and empty count as equal, so EqualsX(null, "") is true; otherwise the caseSensitive
        /// flag picks the comparison described for the class.
        /// </summary>
        public static bool EqualsX(this string source, string value, bool caseSensitive)
        {
            if (string.IsNullOrEmpty(source) && string.IsNullOrEmpty(value))
            {
                return true;
            }
            return string.Equals(source, value, caseSensitive ? StringComparison.InvariantCulture : StringComparison.CurrentCultureIgnoreCase);
        }

        #endregion

        #region EndsWithX

        public static bool EndsWithX(this string source, string value, bool caseSensitive = false)
        {
            // An empty or null value gives false, unlike string.EndsWith, where every string ends
            // with the empty string.
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            // A null source gives false through the null-conditional call.
            return source?.EndsWith(value, caseSensitive ? StringComparison.InvariantCulture : StringComparison.CurrentCultureIgnoreCase) ?? false;
        }

        #endregion

        #region StartsWithX

        public static bool StartsWithX([NotNullWhen(true)] this string source, string value, bool caseSensitive = false)
        {
            // As in EndsWithX, an empty or null prefix is never a match.
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            return source?.StartsWith(value, caseSensitive ? StringComparison.InvariantCulture : StringComparison.CurrentCultureIgnoreCase) ?? false;
        }

        public static bool StartsWithX([NotNullWhen(true)] this string source, char value, bool caseSensitive = false)
        {
            // The char is compared as a one-character string so that the culture rules apply.
            return source?.StartsWith(value.ToString(), caseSensitive ? StringComparison.InvariantCulture : StringComparison.CurrentCultureIgnoreCase) ?? false;
        }
        #endregion

        #region IndexOfX

        public static int IndexOfX(this string source, string value, int startIndex = 0, bool caseSensitive = false)
        {
            // A null or empty source or value yields -1 rather than throwing; startIndex is passed
            // straight to string.IndexOf, so it must lie within source.
            if (!string.IsNullOrEmpty(source) && !string.IsNullOrEmpty(value))
            {
                return source.IndexOf(value, startIndex, caseSensitive ? StringComparison.InvariantCulture : StringComparison.CurrentCultureIgnoreCase);
            }
            return -1;
        }

        /// <summary>
        /// Returns the smallest position at which any value occurs, and foundIndex is that value's
        /// index.
        /// </summary>
        public static int IndexOfAnyX(this string source, IList<string> values, out int foundIndex, int startIndex = 0, bool caseSensitive = false)
        {
            // Each value is searched independently from startIndex. Example: in "xab" with values
            // ["b", "ab"], "b" is at 2 and "ab" at 1, so the result is 1 with foundIndex 1.
            int pos = -1;
            foundIndex = -1;
            for (int i = 0; i < values.Count; i++)
            {
                string value = values[i];
                int index = IndexOfX(source, value, startIndex, caseSensitive);
                if (index != -1)
                {
                    // The strict comparison means that on a tie the value listed first keeps the
                    // position.
                    if (pos == -1 || index < pos)
                    {
                        foundIndex = i;
                        pos = index;
                    }
                }
            }
            return pos;
        }

        /// <summary>
        /// Same search as the overload above, without reporting which value matched; an empty list
        /// returns -1.
        /// </summary>
        public static int IndexOfAnyX(this string source, IList<string> values, int startIndex = 0, bool caseSensitive = false)
        {
            int pos = -1;
            foreach (string value in values)
            {
                int index = IndexOfX(source, value, startIndex, caseSensitive);
                if (index != -1)
                {
                    if (pos == -1 || index < pos)
                    {
                        pos = index;
                    }
                }
            }
            return pos;
        }

        #endregion

        #region LastIndexOfX

        /// <summary>
        /// A startIndex of 0 searches the whole string from its end, not only position 0; any other
        /// startIndex makes the backward search begin there.
        /// </summary>
        public static int LastIndexOfX(this string source, string value, int startIndex = 0, bool caseSensitive = false)
        {
            if (source.IsEmpty() || value.IsEmpty())
            {
                return -1;
            }
            return startIndex == 0 ?
                source.LastIndexOf(value, caseSensitive ? StringComparison.InvariantCulture : StringComparison.CurrentCultureIgnoreCase) :
                source.LastIndexOf(value, startIndex, caseSensitive ? StringComparison.InvariantCulture : StringComparison.CurrentCultureIgnoreCase);
        }

        #endregion

        #region ContainsX

        /// <summary>
        /// Whitespace-only strings on either side never match; after that, the case rule of
        /// IndexOfX applies.
        /// </summary>
        public static bool ContainsX(this string source, [NotNullWhen(true)] string? toCheck, bool caseSensitive)
        {
            return !string.IsNullOrWhiteSpace(toCheck) && !string.IsNullOrWhiteSpace(source) && source.IndexOfX(toCheck, 0, caseSensitive) >= 0;
        }

        public static bool ContainsX(this string source, string toCheck)
        {
            return ContainsX(source, toCheck, false);
        }

        #endregion

        #region Additional Contains methods

        /// <summary>
        /// Splits containing on spaces and returns true if any word occurs anywhere in text as a
        /// substring, so "art" matches "cart"; null text gives false.
        /// </summary>
        public static bool ContainsAnyWord(this string text, string containing, bool caseSensitive = false)
        {
            if (string.IsNullOrWhiteSpace(containing))
            {
                return false;
            }
            return containing.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Any(word => text?.ContainsX(word, caseSensitive) ?? false);
        }

        /// <summary>
        /// Every space-separated word must occur as an ordinal case-insensitive substring. Blank
        /// text gives false, while non-blank text with no words to check gives true, because All
        /// over an empty sequence is true.
        /// </summary>
        public static bool ContainsAllWords(this string text, string containing)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            return containing.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).All((word) => text.Contains(word, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// True when text holds at least one of the given characters; IndexOfAny compares
        /// ordinally.
        /// </summary>
        public static bool ContainsCharacters(this string text, params char[] containingAnyChars)
        {
            return !text.IsEmpty() && !containingAnyChars.IsEmpty() && text?.IndexOfAny(containingAnyChars) != -1;
        }

        public static bool ContainsCharacters(this string text, string containingAnyChars)
        {
            return text.ContainsCharacters(containingAnyChars.ToCharArray());
        }

        #endregion

        #region TrimX methods

        /// <summary>
        /// Calling text.TrimEnd(chars) on a string reaches string's own TrimEnd(params char[]),
        /// which wins over an extension, so this method runs only through the static form
        /// StringExtensions.TrimEnd(text, chars). It trims whitespace, then drops at most one
        /// trailing character from chars, so "a// " becomes "a//" and then "a/".
        /// </summary>
        public static string TrimEnd(this string text, params char[] chars)
        {
            text = text?.Trim() ?? string.Empty;
            // Nothing changed at the end..
            return text.LastIndexOfAny(chars) != text.Length - 1 ? text : text.Substring(0, text.Length - 1);
        }

        /// <summary>
        /// Trims whitespace, then removes a single c from the start and a single c from the end.
        /// Example: with c = 'x', " xaxx " becomes "xaxx", then "axx", then "ax"; null gives empty.
        /// </summary>
        public static string TrimOnce(this string text, char c)
        {
            text = text?.Trim() ?? string.Empty;
            if (text.StartsWith(c))
            {
                text = text.Substring(1);
            }
            if (text.EndsWith(c))
            {
                text = text.Substring(0, text.Length - 1);
            }
            return text;
        }

        public static string TrimEndSlash(this string text)
        {
            // This binds to the instance string.TrimEnd, so every trailing '/' and '\' is removed
            // and surrounding whitespace is kept. Example: "a//" gives "a".
            return text.TrimEnd(new char[] { '/', '\\' });
        }

        /// <summary>
        /// Blank or null input becomes "/"; otherwise the trimmed text gains a '/' only when it
        /// ends in neither slash form.
        /// </summary>
        public static string EnsureSlashSuffix(this string text)
        {
            text = string.IsNullOrWhiteSpace(text) ? string.Empty : text.Trim();
            if (!text.EndsWith('/') && !text.EndsWith('\\'))// Avoid using EndsWithX. If there's a difference then it would result in changing \ to /
            {
                text += "/";
            }
            return text;
        }

        /// <summary>
        /// Blank or null input becomes "/"; otherwise a '/' is prepended only when neither slash
        /// form leads.
        /// </summary>
        public static string EnsureSlashPrefix(this string text)
        {
            text = string.IsNullOrWhiteSpace(text) ? string.Empty : text.Trim();
            if (!text.StartsWith('/') && !text.StartsWith('\\'))// Avoid using StartsWithX. If there's a difference then it would result in changing \ to /
            {
                text = "/" + text;
            }
            return text;
        }

        /// <summary>
        /// Prefixes each apostrophe with a backslash; backslashes already in the text are left as
        /// they are.
        /// </summary>
        public static string EscapeJavaScriptApostrophe(this string text)
        {
            return string.IsNullOrEmpty(text) ? text : text.Replace("'", "\\'");
        }

        /// <summary>
        /// Removes every leading and trailing double-quote character, not apostrophes; null and
        /// empty are returned unchanged.
        /// </summary>
        public static string TrimApostrophe(this string text)
        {
            return string.IsNullOrEmpty(text) ? text : text.Trim(quote);
        }

        #endregion

        #region Remove methods
        /// <summary>
        /// Reverses the UTF-16 code units one by one.
        /// </summary>
        public static string Reverse(this string text)
        {
            var charArray = text.ToCharArray();
            Array.Reverse(charArray);
            return new string(charArray);
        }

        /// <summary>
        /// Applies RemoveX for each string in turn, so later removals act on text already changed,
        /// including the collapsed double spaces. Null text becomes empty and a null list leaves
        /// the text untouched.
        /// </summary>
        public static string RemoveX(this string text, IEnumerable<string> strings, bool caseSensitive = false)
        {
            string result = text ?? string.Empty;
            if (string.IsNullOrEmpty(result) || strings == null)
            {
                return result;
            }
            foreach (string stack in strings)
            {
                result = result.RemoveX(stack, caseSensitive);
            }
            return result;
        }

        /// <summary>
        /// Repeatedly cuts out the first occurrence until none is left, so pieces that join after a
        /// cut are removed too. Example: removing "ab" from "aabb" gives "ab" and then "".
        /// </summary>
        public static string RemoveX(this string text, string toRemove, bool caseSensitive = false)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            int index;
            do
            {
                // A null or empty toRemove makes IndexOfX return -1, which ends the loop at once.
                index = text.IndexOfX(toRemove, 0, caseSensitive);
                if (index != -1)
                {
                    string before = text.Substring(0, index);
                    string after = text.Substring(index + toRemove.Length);
                    text = before + after;
                    text = text.Replace("  ", " "); // Avoid double spaces
                }
            }
            while (index != -1);
            return text;
        }


        /// <summary>
        /// Each pass replaces every occurrence with ordinal case-insensitive matching, and passes
        /// repeat while new occurrences form from the joined text, up to maxCount passes. Example:
        /// replacing "ab" with "" in "aabb" gives "ab" on the first pass and "" on the second. Null
        /// text gives empty.
        /// </summary>
        public static string ReplaceX(this string text, string replaceText, string replaceWith, int maxCount = int.MaxValue)
        {
            if (text == null)
            {
                return string.Empty;
            }

            int index;
            int i = 0;
            // The loop condition ends after one pass when replaceWith itself contains replaceText,
            // since each pass would otherwise create new matches. A null replaceWith makes that
            // test false and acts as removal.
            do
            {
                i++;
                index = text.IndexOf(replaceText, StringComparison.OrdinalIgnoreCase);
                if (index != -1)
                {
                    text = text.Replace(replaceText, replaceWith, StringComparison.OrdinalIgnoreCase);
                }
            }
            while (index != -1 && i < maxCount && replaceWith?.Contains(replaceText, StringComparison.OrdinalIgnoreCase) != true);
            return text;
        }

        /// <summary>
        /// Words are removed as substrings, not as whole words. Example: removing "art" from "cart
        /// art" gives "c art" and then "c ".
        /// </summary>
        public static string RemoveWordsX(this string text, string wordsToRemove, bool caseSensitive = false)
        {
            if (!string.IsNullOrEmpty(wordsToRemove))
            {
                return text.RemoveX(wordsToRemove.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), caseSensitive);
            }
            return text;
        }

        public static string RemoveLines(this string text, bool isJson = false)
        {
            // The first two replacements act on escaped line breaks written as text:
            // backslash-r-backslash-n is dropped, and backslash-r directly before a double quote
            // keeps only the quote. Real CR and LF characters are stripped afterwards.
            text = text.Replace("\\r\\n", string.Empty);
            text = text.Replace("\\r\"", "\"");
            return text.Replace("\r", string.Empty).Replace("\n", string.Empty);
        }

        /// <summary>
        /// Keeps only chars for which char.IsLetterOrDigit is true, which covers letters and digits
        /// of every script.
        /// </summary>
        public static string GetLettersAndDigits(this string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            var stringBuilder = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                stringBuilder.Append(char.IsLetterOrDigit(c) ? c.ToString() : string.Empty);
            }
            return stringBuilder.ToString();
        }

        #region ReplaceNewlines
        /// <summary>
        /// Only '\n' is replaced, so CRLF endings leave a '\r' before each replacement character.
        /// </summary>
        public static string ReplaceNewlines(this string text, char replaceWith)
        {
            return text.Replace('\n', replaceWith);
        }
        #endregion

        #endregion

        #region Get methods

        /// <summary>
        /// Cuts to the first maxLength chars. Null stays null, because the lifted comparison null
        /// &gt; maxLength is false.
        /// </summary>
        public static string GetMaxString(this string text, int maxLength)
        {
            return text?.Length > maxLength ? text.Substring(0, maxLength) : text;
        }

        /// <summary>
        /// Uses an ordinal case-insensitive search. The part after the first match is trimmed, but
        /// with no match the whole text comes back untrimmed.
        /// </summary>
        public static string GetAfterString(this string text, string getAfter)
        {
            var index = text.IndexOf(getAfter, StringComparison.OrdinalIgnoreCase);
            return index != -1 ? text.Substring(index + getAfter.Length).Trim() : text;
        }

        /// <summary>
        /// Like GetAfterString but uses the last match; null or empty text gives empty.
        /// </summary>
        public static string GetAfterLastString(this string text, string getAfter)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            var index = text.LastIndexOf(getAfter, StringComparison.OrdinalIgnoreCase);
            return index != -1 ? text.Substring(index + getAfter.Length).Trim() : text;
        }

        /// <summary>
        /// Returns the untrimmed part before the first ordinal case-insensitive match, or the whole
        /// text when there is no match.
        /// </summary>
        public static string GetBeforeString(this string text, string getBefore)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            var index = text.IndexOf(getBefore, StringComparison.OrdinalIgnoreCase);
            return index != -1 ? text.Substring(0, index) : text;
        }

        public static string GetBeforeLastString(this string text, string getBefore)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            var index = text.LastIndexOf(getBefore, StringComparison.OrdinalIgnoreCase);
            return index != -1 ? text.Substring(0, index) : text;
        }

        /// <summary>
        /// With no separators given, both slash forms are used; the result is the trimmed part
        /// before the last separator. Example: "a/b/c" gives "a/b"; text without a separator is
        /// returned as is.
        /// </summary>
        public static string GetParentString(this string text, params char[] separators)
        {
            if (separators.IsEmpty())
            {
                separators = new char[] { '\\', '/' };
            }
            var lastIndexOf = text.LastIndexOfAny(separators);
            return lastIndexOf != -1 ? text.Substring(0, lastIndexOf).Trim() : text;
        }

        /// <summary>
        /// Everything before the first space, or the whole text when there is none.
        /// </summary>
        public static string GetFirstWord(this string text)
        {
            return text.GetBeforeString(" ");
        }

        public static string GetLastWord(this string text)
        {
            return text.GetAfterLastString(" ");
        }

        #endregion

        #region Compare strings

        /// <summary>
        /// totalWords is the larger of the two space-split word counts. The result counts each word
        /// of text1, duplicates included, that equals some word of text2 under EqualsX's
        /// ignore-case rule. Example: "a b a" against "a c" gives totalWords 3 and 2 matches.
        /// </summary>
        public static int GetWordMatchCount(this string text1, string text2, out int totalWords)
        {
            totalWords = 0;
            if (string.IsNullOrEmpty(text1) || string.IsNullOrEmpty(text2))
            {
                return 0;
            }
            var text1Split = text1.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var text2Split = text2.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            totalWords = text1Split.Length;
            if (totalWords < text2Split.Length)
            {
                totalWords = text2Split.Length;
            }

            int matches = 0;
            foreach (var word in text1Split)
            {
                if (text2Split.ContainsX(word))
                {
                    matches++;
                }
            }
            return matches;
        }

        /// <summary>
        /// Matches as a share of the larger word count, times 100; the example above gives 2 / 3 *
        /// 100, about 66.67. Zero matches return 0 before dividing, and totalCount is at least 1
        /// whenever a match exists.
        /// </summary>
        public static decimal GetWordMatchPct(this string text1, string text2)
        {
            if (string.IsNullOrEmpty(text1) || string.IsNullOrEmpty(text2))
            {
                return decimal.Zero;
            }
            int totalCount, matchCount;
            matchCount = GetWordMatchCount(text1, text2, out totalCount);
            if (matchCount <= 0)
            {
                return decimal.Zero;
            }
            return ((decimal)matchCount / (decimal)totalCount) * 100;
        }

        #endregion

        /// <summary>
        /// Masks only the value after the first "password=", whose original casing is kept, up to
        /// the next ';' or the end; 9 is the length of "password=". Example:
        /// "Server=x;Password=abc;Db=y" becomes "Server=x;Password=********;Db=y".
        /// </summary>
        public static string SecurePasswordString(this string connectionString)
        {
            const string password = "password=";
            int passIndex = connectionString.IndexOf(password, StringComparison.OrdinalIgnoreCase);
            if (passIndex == -1)
            {
                return connectionString;
            }
            var beforePass = connectionString.Substring(0, passIndex + 9);
            int passEnd = connectionString.IndexOf(";", passIndex + 9, StringComparison.OrdinalIgnoreCase);
            var afterPass = passEnd == -1 ? string.Empty : connectionString.Substring(passEnd);
            return beforePass + "********" + afterPass;
        }

        /// <summary>
        /// Splits the text, converts each piece with Conversion.ConvertTo using default as
        /// fallback, and drops null results. Calling without separators passes an empty array,
        /// which string.Split treats as whitespace; the comma and semicolon default applies only
        /// when null is passed.
        /// </summary>
        public static List<T?> StringToList<T>(this string list, params char[] split)
        {
            return string.IsNullOrEmpty(list) ?
                new List<T?>() :
                list.ToStringX().Split(split ?? new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).
                    Select(x => Conversion.ConvertTo<T>(x, default)).Where(x => x != null).ToList();
        }

        #region IEnumerable<string>

        /// <summary>
        /// Membership test through EqualsX, so with caseSensitive false the comparison ignores case
        /// under the current culture; an empty toCheck is never found.
        /// </summary>
        public static bool ContainsX(this IEnumerable<string> source, string toCheck, bool caseSensitive = false)
        {
            if (string.IsNullOrEmpty(toCheck))
            {
                return false;
            }
            foreach (string value in source)
            {
                if (value.EqualsX(toCheck, caseSensitive))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Each entry is a pattern: a trailing '*' means a prefix match, a leading '*' a suffix
        /// match, otherwise whole-string equality, all ignoring case. The trailing-star form is
        /// checked first, so "*a*" becomes a prefix test for "*a". A lone "*" matches nothing,
        /// because StartsWithX rejects an empty prefix.
        /// </summary>
        public static bool ContainsPatterns(this IEnumerable<string> source, string toCheck)
        {
            foreach (var str in source)
            {
                string? endsWith = str.EndsWith('*') ? str[..^1] : null;
                string? startsWith = str.StartsWith('*') ? str[1..] : null;
                if (endsWith != null)
                {
                    if (!toCheck.StartsWithX(endsWith))
                        continue;
                    else
                        return true;
                }
                else if (startsWith != null)
                {
                    if (!toCheck.EndsWithX(startsWith))
                        continue;
                    else
                        return true;
                }
                else
                {
                    if (toCheck.EqualsX(str))
                        return true;
                }
            }
            return false;
        }
        #endregion

        public static void SplitDomainAndUsername(this string domainAccount, out string domainName, out string userName)
        {
            domainName = string.Empty;
            userName = domainAccount;
            if (domainAccount.IndexOf('\\', StringComparison.Ordinal) <= -1)
            {
                return;
            }
            string[] strArray = domainAccount.Split('\\', StringSplitOptions.None);
            domainName = strArray[0];
            userName = strArray[1];
        }

        /// <summary>
        /// '&amp;' is replaced first so that the ampersands of entities added later are not escaped
        /// again.
        /// </summary>
        public static string EscapeXml(this string s)
        {
            string toReturn = s;
            if (!string.IsNullOrEmpty(toReturn))
            {
                // replace literal values with entities
                toReturn = toReturn.Replace("&", "&amp;");
                toReturn = toReturn.Replace("<", "&lt;");
                toReturn = toReturn.Replace(">", "&gt;");
                toReturn = toReturn.Replace("\"", "&quot;");
                toReturn = toReturn.Replace("\'", "&apos;");
            }
            return toReturn;
        }

        /// <summary>
        /// "&amp;amp;" is replaced last so that text such as "&amp;amp;lt;" becomes "&amp;lt;"
        /// rather than "&lt;".
        /// </summary>
        public static string UnescapeXml(this string s)
        {
            string toReturn = s;
            if (!string.IsNullOrEmpty(toReturn))
            {
                // replace entities with literal values
                toReturn = toReturn.Replace("&apos;", "\'");
                toReturn = toReturn.Replace("&quot;", "\"");
                toReturn = toReturn.Replace("&gt;", ">");
                toReturn = toReturn.Replace("&lt;", "<");
                toReturn = toReturn.Replace("&amp;", "&");
            }
            return toReturn;
        }



        /// <summary>
        /// Replaces the letters ي and ك with ی and ک; null and empty are returned unchanged.
        /// </summary>
        public static string ApplyUnifiedYeKe(this string data)
        {
            if (!string.IsNullOrEmpty(data))
            {
                data = data.Replace("ي", "ی").Replace("ك", "ک");
            }
            return data;
        }

        #region String is Numeric
        /// <summary>
        /// Anchored digit-only pattern: \d also matches non-ASCII Unicode digits, and the empty
        /// string does not match.
        /// </summary>
        private static readonly Regex regexNumbers = new Regex("^\\d+$");

        public static bool IsNumericOnly(this string text)
        {
            return regexNumbers.IsMatch(text);
        }

        /// <summary>
        /// char.IsNumber is broader than \d and also accepts characters such as superscript digits
        /// and numeric fractions.
        /// </summary>
        public static bool ContainsNumeric(this string text)
        {
            foreach (char c in text)
            {
                if (char.IsNumber(c))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Keeps number characters and, when requested, '.' and '-'; periods are stripped from both
        /// ends only when includePeriod is set. Example: "v1.2." with includePeriod gives "1.2";
        /// null gives empty.
        /// </summary>
        public static string GetNumbersOnly(this string value, bool includePeriod = false, bool includeSep = false)
        {
            string txtNo = string.Empty;
            foreach (var c in value ?? string.Empty)
            {
                if (char.IsNumber(c) || (includePeriod && c == '.') || (includeSep && c == '-'))
                {
                    txtNo += c;
                }
            }
            return includePeriod ? txtNo.Trim('.') : txtNo;
        }

        #endregion

        #region Spliting 
        /// <summary>
        /// Empty entries are dropped before trimming, so a whitespace-only entry survives as ""
        /// when trim is set. The list is padded with defaultValue while shorter than totalCount,
        /// and is never truncated. Example: "a; ;b" on ';' with totalCount 5 gives a, "", b, "",
        /// "".
        /// </summary>
        public static List<string> SplitList(this string text, char[] sep, bool trim = true, int totalCount = 0, string defaultValue = "")
        {
            if (string.IsNullOrEmpty(text))
            {
                return new List<string>();
            }
            var result = text.Split(sep, StringSplitOptions.RemoveEmptyEntries).Select(x=>trim ? x.Trim(): x).ToList();
            while (totalCount != 0 && result.Count < totalCount)
            {
                result.Add(defaultValue);
            }
            return result;
        }

        public static List<string> SplitList(this string text, char sep, bool trim = true, int totalCount = 0, string defaultValue = "")
        {
            return text.SplitList(new[] { sep }, trim, totalCount, defaultValue);
        }

        /// <summary>The ';'-separated values, trimmed.</summary>
        public static List<string> SplitList(this string text) => text.SplitList(';');

        /// <summary>
        /// CR and LF are both separators, so "\r\n" yields an empty piece that RemoveEmptyEntries
        /// drops; blank lines vanish as well.
        /// </summary>
        public static List<string> SplitLines(this string text)
        {
            return text.SplitList(new[] { '\r', '\n' });
        }
        /// <summary>
        /// Splits on commas followed by an even number of double quotes up to the end, that is,
        /// commas outside quoted fields, then strips the surrounding quotes from each field.
        /// Example: a,"b,c",d gives a, b,c and d.
        /// </summary>
        public static List<string> SplitCSV(this string text)
        {
            Regex CSVParser = new Regex(",(?=(?:[^\"]*\"[^\"]*\")*(?![^\"]*\"))");
            var list = CSVParser.Split(text).ToList();
            for (int i = 0; i < list.Count; i++)
            {
                list[i] = list[i].Trim('\"');
            }
            return list;
        }

        #endregion

        #region gets

        /// <summary>
        /// Loose extraction of an attribute value from an HTML fragment or JSON text. Throws
        /// ArgumentOutOfRangeException when the attribute text does not occur. Example: &lt;a href
        /// = "x.html" title="t"&gt; with href is normalized to href="x.html", cut before '&gt;',
        /// and the href group yields x.html.
        /// </summary>
        public static string GetAttributeValue(this string html, string attribute)
        {
            // Reset html, to replace something like "href= " and "href =" with "href="

            html = html.Replace(" =", "=").Replace("= ", "=");
            // Get Position of attribute, like href and get rest of the string form there
            int attstart = html.IndexOf(attribute, StringComparison.OrdinalIgnoreCase);
            if (attstart == -1)
            {
                throw new ArgumentOutOfRangeException(nameof(html), html, "Could not get attribute from " + attribute);
            }
            attstart = html.IndexOfAny(new char[] { '>', '<' }, attstart); // get ending of tag containing attribute
            if (attstart != -1)
            {
                html = html.Substring(0, attstart); // trim end of tag
            }

            string modString;
            Match match;
            // Pattern when this string starts directly with value
            string result = html;
            if (!html.StartsWithX("http") && !html.StartsWithX("ftp"))// ensure it doesn't start directly with a link
            {
                // For "url" the JSON form "url": "..." is tried before the href form; for other
                // attributes the order is reversed.
                if (attribute == "url")
                {
                    match = GetJsonUrlMatch(html, attribute);
                    if (!match.Success)
                    {
                        match = GetHrefUrlMatch(html, attribute);
                    }
                }
                else
                {
                    match = GetHrefUrlMatch(html, attribute);
                    if (!match.Success)
                    {
                        match = GetJsonUrlMatch(html, attribute);
                    }
                }

                if (match.Success)
                {
                    // Skip(1) drops group 0, the whole match; the longest remaining group,
                    // normally the named value group rather than a quote group, is taken.
                    result = match.Groups.Cast<Group>().ToList().Skip(1).OrderByDescending(x => x.Value.Length).ToList().First().Value;
                }
            }

            // get rest of value until <, >, " or '
            int trimAt = result.IndexOfAny(new char[] { '<', '>', '\"', '\'' });
            if (trimAt != -1)
            {
                result = result.Substring(0, trimAt);
            }
            // Cuts at the first slash followed by a space.
            trimAt = result.IndexOf("/ ", StringComparison.Ordinal);
            if (trimAt != -1)
            {
                result = result.Substring(0, trimAt);
            }
            // Cuts off a trailing pair such as " title=x": group 0 runs from the first space that
            // precedes an '=', and as the longest group it marks the cut. Example: "a.html
            // title=x" becomes "a.html".
            modString = "( ).*(=).*";
            match = Regex.Match(result, modString, RegexOptions.IgnoreCase);
            if (match.Success)
            {
                string theValue = match.Groups.Cast<Group>().ToList().OrderByDescending(x => x.Value.Length).ToList().First().Value;
                trimAt = result.IndexOf(theValue, StringComparison.Ordinal);
                if (trimAt != -1)
                {
                    result = result.Substring(0, trimAt);
                }
            }
            return result;
        }

        /// <summary>
        /// The attribute is placed into the regex unescaped and also names the capture group, so it
        /// is read as pattern syntax and must be a valid group name. The quoted form is tried
        /// first; the fallback accepts unquoted values, and GetAttributeValue's trimming removes
        /// what follows them.
        /// </summary>
        private static Match GetHrefUrlMatch(string html, string attribute)
        {
            string modstring = attribute + "=(\"|')(?<" + attribute + ">.*?)(\"|').*?";
            var match = Regex.Match(html, modstring, RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                modstring = attribute + "=(\"|'|.*)(?<" + attribute + ">.*?)(\"|'|>|/ |.*).*?";
                match = Regex.Match(html, modstring, RegexOptions.IgnoreCase);
            }
            return match;
        }

        /// <summary>
        /// Matches attribute": "value" with optional whitespace around the colon and captures up to
        /// the next double quote.
        /// </summary>
        private static Match GetJsonUrlMatch(string html, string attribute)
        {
            string modstring = attribute + "\"\\s*:\\s*\"(?<" + attribute + ">[^\"]+)";
            return Regex.Match(html, modstring, RegexOptions.IgnoreCase);
        }
        #endregion
        /// <summary>
        /// Each ';'-separated part that begins with Password= (any case, no leading space) is
        /// masked. Other parts, empty ones included, are rejoined unchanged, and null becomes
        /// empty.
        /// </summary>
        public static string AnonymizeConnectionString(this string connectionString)
        {
            var parts = connectionString?.Split(';') ?? Array.Empty<string>();
            if (parts.Length != 0)
            {
                for (int i = 0; i < parts.Length; i++)
                {
                    if (parts[i].StartsWith("Password=", StringComparison.OrdinalIgnoreCase))
                    {
                        parts[i] = "Password=******";
                    }
                }
            }
            return string.Join(';', parts);
        }

        /// <summary>
        /// Decodes, in this order, a fixed set of HTML entities, percent codes and the JSON-escaped
        /// slash; other entities and percent codes remain.
        /// </summary>
        public static string DecodeHtml(this string line)
        {
            if (!string.IsNullOrEmpty(line))
            {
                line = line.Replace("&amp;", "&")
                    .Replace("&quot;", "\"")
                    .Replace("&#39;", "'")
                    .Replace("%22", "\"")
                    .Replace("%20", " ")
                    .Replace("%2B", "+")
                    .Replace("&#x2F;", "/")
                    .Replace("\\/", "/");
            }
            return line;
        }

        /// <summary>
        /// Decodes, removes CR and LF, then strips surrounding double quotes and apostrophes.
        /// </summary>
        public static string GetCleanUrl(this string line)
        {
            if (!string.IsNullOrEmpty(line))
            {
                line = line.DecodeHtml().Replace("\r", string.Empty).Replace("\n", string.Empty);
                line = line.Trim('\"', '\'');
            }
            return line;
        }

        public static bool IsPartialyChanged(this string current, string last)
        {
            // last might contain current.
            // return false in this case because we are using it for links where we need to compare if different changes are made [sdfsf] --> [sdfsfAaa]
            return (current != last) && last.StartsWith(current, StringComparison.Ordinal);
        }

        /// <summary>
        /// Takes the first part whose trimmed text starts with filename=, ignoring case; 9 is that
        /// prefix's length, and spaces and quotes around the value are removed. Example:
        /// attachment; filename="a.txt" gives a.txt. Returns null when there is no such part or the
        /// input is empty.
        /// </summary>
        public static string? GetFileNameFromContentDisposition(this string contentDisposition)
        {
            if (string.IsNullOrEmpty(contentDisposition))
            {
                return null;
            }
            string[] contentDispositionParts = contentDisposition.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in contentDispositionParts)
            {
                if (part.Trim().StartsWithX("filename="))
                {
                    // Get name and remove quotes and trim spaces
                    return part.Trim().Substring(9).Trim(new char[] { ' ', '\"' });
                }
            }
            return null;
        }

        /// <summary>
        /// Inclusive at both ends, using Comparer&lt;T&gt;.Default.
        /// </summary>
        public static bool IsBetween<T>(this T item, T start, T end)
        {
            return Comparer<T>.Default.Compare(item, start) >= 0 && Comparer<T>.Default.Compare(item, end) <= 0;
        }

        /// <summary>
        /// Tries the last query value first: the text after the last '?', then after the last '='.
        /// If GetExtension reports no 2- to 3-character extension there, or the value is only the
        /// extension, it falls back to the path before the last '?' and then to its parent before
        /// the last '/'. A 2- to 3-character extension returns Path.GetFileName of the candidate;
        /// otherwise the last path segment before '?' is returned when Path.HasExtension accepts
        /// it, else null.
        /// </summary>
        public static string? GetFileNameFromUrl(this string url)
        {
            url = url.GetCleanUrl();

            string file = url;
            file = file.GetAfterLastString("?").GetAfterLastString("=");
            string ext = file.GetExtension();
            if (!ext.Length.IsBetween(2, 3) || file == "." + ext)
            {
                // Check for C#del=1  or /delete.as
                file = url.GetBeforeLastString("?");
                ext = file.GetExtension();
                if (!ext.Length.IsBetween(2, 3))
                {
                    file = file.GetBeforeLastString("/");
                    ext = file.GetExtension();
                }
            }
            if (ext.Length.IsBetween(2, 3))
            {
                return Path.GetFileName(file);
            }
            else
            {
                file = file.GetBeforeLastString("?");
                file = file.GetAfterLastString("/");
                if (!string.IsNullOrEmpty(file) && Path.HasExtension(file))
                {
                    return file;
                }
            }
            return null;
        }

        /// <summary>
        /// Looks at the first maxCheckLength characters only, 2048 by default.
        /// </summary>
        public static bool ContainsBinaryData(this string str, int maxCheckLength = 2048)
        {
            return str.IndexOfBinaryData(maxCheckLength) >= 0;
        }

        /// <summary>
        /// Returns the index of the first char outside printable ASCII 32–126 other than CR and LF,
        /// or -1. A maxCheckLength of 0 or less, or one beyond the string's length, checks the
        /// whole string. Tab and any non-ASCII letter count as binary. Example: "ab\tc" gives 2.
        /// </summary>
        public static int IndexOfBinaryData(this string str, int maxCheckLength = 2048)
        {
            string toCheck = maxCheckLength > 0 && maxCheckLength <= str.Length ? str[..maxCheckLength] : str;
            int i = -1;
            // check the chars in the string until we get to the max check length
            foreach (char c in toCheck)
            {
                ++i;

                // All allowed chars are between space and ~: 32 - 126 
                if (c < (char)32 || c > (char)126)
                {
                    switch (c)
                    {
                        case '\n': continue;
                        case '\r': continue;
                        default: return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Only the first four characters are examined, so non-printable characters further on do
        /// not produce the null result.
        /// </summary>
        public static string GetStringContent(this string content)
        {
            return content.ContainsBinaryData(4) ? null : content;
        }

        /// <summary>
        /// Picks trueText or falseText by value; falseText defaults to empty.
        /// </summary>
        public static string GetTrueText(this bool value, string trueText, string falseText = "")
        {
            return value ? trueText : falseText;
        }

        #endregion



    }
}
