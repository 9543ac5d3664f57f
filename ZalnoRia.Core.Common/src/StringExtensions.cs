#if NetCore
using Microsoft.AspNetCore.Http;
#else
using System.Web;
#endif

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

public static class StringExtensions
{

    #region Value Check Extensions

    /// <summary>
    /// Case insensitive compare
    /// </summary>
    /// <param name="source"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    public static bool EqualsX(this string source, string value)
    {
        return EqualsX(source, value, false);
    }

    /// <summary>
    /// Comparare for strings with null strings
    /// </summary>
    /// <param name="source"></param>
    /// <param name="value"></param>
    /// <param name="caseSensitive"></param>
    /// <returns></returns>	
    public static bool EqualsX(this string source, string value, bool caseSensitive)
    {
        if (string.IsNullOrEmpty(source) && string.IsNullOrEmpty(value))
            return true;

        return string.Compare(source, value, caseSensitive ? StringComparison.InvariantCulture : StringComparison.OrdinalIgnoreCase) == 0;
    }

    public static bool EndsWithX(this string source, string value, bool caseSensitive = false)
    {
        if (string.IsNullOrEmpty(value))
            return false;

        return source != null && source.EndsWith(value, caseSensitive ? StringComparison.InvariantCulture : StringComparison.OrdinalIgnoreCase);
    }

    public static bool StartsWithX([NotNullWhen(true)] this string source, string value, bool caseSensitive = false)
    {
        if (string.IsNullOrEmpty(value))
            return false;

        return source != null && source.StartsWith(value, caseSensitive ? StringComparison.InvariantCulture : StringComparison.OrdinalIgnoreCase);
    }

    public static bool StartsWithX([NotNullWhen(true)] this string source, char value, bool caseSensitive = false)
    {
        return source != null && source.StartsWith(value.ToString(), caseSensitive ? StringComparison.InvariantCulture : StringComparison.OrdinalIgnoreCase);
    }

    public static int IndexOfX(this string source, string value, int startIndex = 0, bool caseSensitive = false)
    {
        if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(value))
            return -1;

        return source.IndexOf(value, startIndex, caseSensitive ? StringComparison.InvariantCulture : StringComparison.OrdinalIgnoreCase);
    }


    public static int IndexOfAnyX(this string source, IList<string> values, out int foundIndex, int startIndex = 0, bool caseSensitive = false)
    {
        int lastIndex = -1;
        foundIndex = -1;

        for (int i = 0; i < values.Count; i++)
        {
            var val = values[i];
            int pos = source.IndexOfX(val, startIndex, caseSensitive);

            if (pos != -1)
            {
                if (lastIndex == -1 || pos < lastIndex)
                {
                    foundIndex = i;
                    lastIndex = pos;
                }
            }
        }

        return lastIndex;
    }

    public static int IndexOfAnyX(this string source, IList<string> values, int startIndex = 0, bool caseSensitive = false)
    {
        int lastIndex = -1;

        foreach (var val in values)
        {
            int pos = source.IndexOfX(val, startIndex, caseSensitive);

            if (pos != -1)
            {
                if (lastIndex == -1 || pos < lastIndex)
                {
                    lastIndex = pos;
                }
            }
        }

        return lastIndex;
    }

    public static int LastIndexOfX(this string source, string value, int startIndex = 0, bool caseSensitive = false)
    {
        if (source.IsEmpty() || value.IsEmpty())
            return -1;

        if (startIndex != 0)
            return source.LastIndexOf(value, startIndex, caseSensitive ? StringComparison.InvariantCulture : StringComparison.OrdinalIgnoreCase);

        return source.LastIndexOf(value, caseSensitive ? StringComparison.InvariantCulture : StringComparison.OrdinalIgnoreCase);
    }

    public static bool ContainsX(this string source, string toCheck, bool caseSensitive)
    {
        if (string.IsNullOrWhiteSpace(toCheck) || string.IsNullOrWhiteSpace(source))
            return false;

        return source.IndexOfX(toCheck, 0, caseSensitive) >= 0;
    }

    public static bool ContainsX(this string source, string toCheck)
    {
        return source.ContainsX(toCheck, false);
    }


    public static bool ContainsAnyWord(this string text, string containing, bool caseSensitive = false)
    {
        if (string.IsNullOrWhiteSpace(containing)) return false;

        return containing
            .Split([' '], StringSplitOptions.RemoveEmptyEntries)
            .Any(word => text?.ContainsX(word, caseSensitive) ?? false);
    }

    public static bool ContainsAllWords(this string text, string containing)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;

        return containing
            .Split([' '], StringSplitOptions.RemoveEmptyEntries)
            .All(word => text.ToLowerInvariant().Contains(word.ToLowerInvariant()));
    }



    /// <summary>
    /// Tests whether a string contains any of the given characters
    /// </summary>
    /// <param name="text"></param>
    /// <param name="containingAnyChars"></param>
    /// <returns></returns>
    public static bool ContainsCharacters(this string text, params char[] containingAnyChars)
    {
        if (text.IsEmpty() || containingAnyChars.IsEmpty())
            return false;

        return text?.IndexOfAny(containingAnyChars) != -1;
    }


    /// <summary>
    /// Tests whether a string contains any of the given characters
    /// </summary>
    /// <param name="text"></param>
    /// <param name="containingAnyChars"></param>
    /// <returns></returns>
    public static bool ContainsCharacters(this string text, string containingAnyChars)
    {
        return ContainsCharacters(text, containingAnyChars.ToCharArray());
    }
    #endregion
    #region Text Modification

    /// <summary>
    /// Removes a character from the end of a string
    /// and trims the string before.
    /// </summary>
    /// <param name="text"></param>
    /// <param name="chars"></param>
    /// <returns></returns>
    public static string TrimEnd(this string text, params char[] chars)
    {
        text = (text?.Trim() ?? string.Empty);
        if (text.LastIndexOfAny(chars) != text.Length - 1)
            return text;

        return text.Substring(0, text.Length - 1);
    }

    public static string TrimOnce(this string text, char c)
    {
        text = text?.Trim() ?? string.Empty;

        if (text.StartsWith(c.ToString()))
            text = text.Substring(1);
        if (text.EndsWith(c.ToString()))
            text = text.Substring(0, text.Length - 1);

        return text;
    }

    /// <summary>
    /// Removes a trailing slash from a path.
    /// </summary>
    /// <param name="text"></param>
    /// <returns></returns>
    public static string TrimEndSlash(this string text)
    {
        return text.TrimEnd('/', '\\');
    }

    public static string EnsureSlashSuffix(this string text)
    {
        text = string.IsNullOrWhiteSpace(text) ? string.Empty : text.Trim();
        if (!text.EndsWith("/") && !text.EndsWith("\\"))
            text += "/";
        return text;
    }

    public static string EnsureSlashPrefix(this string text)
    {
        text = string.IsNullOrWhiteSpace(text) ? string.Empty : text.Trim();
        if (!text.StartsWith("/") && !text.StartsWith("\\"))
            text = "/" + text;
        return text;
    }

    public static string EscapeJavaScriptApostrophe(this string text)
    {
        if (!string.IsNullOrEmpty(text))
            return text.Replace("'", "\\'");

        return text;
    }

    public static string TrimApostrophe(this string text)
    {
        if (!string.IsNullOrEmpty(text))
            return text.Trim('"');

        return text;
    }

    public static string Reverse(this string text)
    {
        char[] charArray = text.ToCharArray();
        Array.Reverse(charArray);
        return new string(charArray);
    }

    /// <summary>
    /// Removes a set of strings from a string.
    /// </summary>
    /// <param name="text"></param>
    /// <param name="strings"></param>
    /// <param name="caseSensitive"></param>
    /// <returns></returns>
    public static string RemoveX(this string text, IEnumerable<string> strings, bool caseSensitive = false)
    {
        string result = (text ?? string.Empty);
        if (string.IsNullOrEmpty(result) || strings == null)
            return result;

        foreach (string toRemove in strings)
        {
            result = result.RemoveX(toRemove, caseSensitive);
        }

        return result;
    }

    /// <summary>
    /// Removes a string from a string.
    /// </summary>
    /// <param name="text"></param>
    /// <param name="toRemove"></param>
    /// <param name="caseSensitive"></param>
    /// <returns></returns>
    public static string RemoveX(this string text, string toRemove, bool caseSensitive = false)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        int pos;
        do
        {
            pos = text.IndexOfX(toRemove, 0, caseSensitive);
            if (pos != -1)
            {
                var pre = text.Substring(0, pos);
                var post = text.Substring(pos + toRemove.Length);
                text = (pre + post).Replace("  ", " ");
            }
        } while (pos != -1);

        return text;
    }

    public static string ReplaceX(this string text, string replaceText, string replaceWith, int maxCount = int.MaxValue)
    {
        if (text == null)
            return string.Empty;

        int pos;
        int count = 0;
        do
        {
            count++;
            pos = text.IndexOf(replaceText, StringComparison.Ordinal);
            if (pos != -1)
            {
                text = text.Replace(replaceText, replaceWith);
            }
        } while (pos != -1 && count < maxCount && replaceWith?.Contains(replaceText, StringComparison.Ordinal) != true);

        return text;
    }

    public static string RemoveWordsX(this string text, string wordsToRemove, bool caseSensitive = false)
    {
        if (string.IsNullOrEmpty(wordsToRemove))
            return text;
        return text.RemoveX(wordsToRemove.Split([' '], StringSplitOptions.RemoveEmptyEntries), caseSensitive);
    }


    /// <summary>
    /// Removes newlines from a given string.
    /// </summary>
    /// <param name="text"></param>
    /// <returns></returns>
    public static string RemoveLines(this string text, bool isJson = false)
    {
        if (isJson)
            return text.Replace(@"\r\n", string.Empty);

        return text.Replace("\r", string.Empty).Replace("\n", string.Empty);
    }



    public static string GetLettersAndDigits(this string text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        var sb = new StringBuilder(text.Length);

        foreach (char chr in text)
        {
            sb.Append(char.IsLetterOrDigit(chr) ? chr.ToString() : string.Empty);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Replaces any newline output with the given input.
    /// </summary>
    /// <param name="text"></param>
    /// <param name="replaceWith"></param>
    /// <returns></returns>
    public static string ReplaceNewlines(this string text, char replaceWith)
    {
        return text.Replace('\n', replaceWith);
    }
    #endregion

    #region Text Parsing



    /// <summary>
    /// Truncates a string to a maximum length if it's longer than that.
    /// </summary>
    /// <param name="text"></param>
    /// <returns></returns>
    public static string GetMaxString(this string text, int maxLength)
    {
        if (text?.Length > maxLength)
        {
            return text.Substring(0, maxLength);
        }

        return text;
    }

    /// <summary>
    /// Returns string after a substring
    /// </summary>
    /// <param name="text"></param>
    /// <param name="getAfter"></param>
    /// <returns></returns>
    public static string GetAfterString(this string text, string getAfter)
    {
        int pos = text.IndexOf(getAfter, StringComparison.OrdinalIgnoreCase);
        if (pos != -1)
            return text.Substring(pos + getAfter.Length).Trim();

        return text;
    }

    /// <summary>
    /// Returns string after a substring
    /// </summary>
    /// <param name="text"></param>
    /// <param name="getAfter"></param>
    /// <returns></returns>
    public static string GetAfterLastString(this string text, string getAfter)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        int pos = text.LastIndexOf(getAfter, StringComparison.OrdinalIgnoreCase);
        if (pos != -1)
            return text.Substring(pos + getAfter.Length).Trim();

        return text;
    }

    /// <summary>
    /// Returns string before a substring
    /// </summary>
    /// <param name="text"></param>
    /// <param name="getBefore"></param>
    /// <returns></returns>
    public static string GetBeforeString(this string text, string getBefore)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        int pos = text.IndexOf(getBefore, StringComparison.OrdinalIgnoreCase);
        if (pos != -1)
            return text.Substring(0, pos);

        return text;
    }

    /// <summary>
    /// Returns string before a substring
    /// </summary>
    /// <param name="text"></param>
    /// <param name="getBefore"></param>
    /// <returns></returns>
    public static string GetBeforeLastString(this string text, string getBefore)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        int pos = text.LastIndexOf(getBefore, StringComparison.OrdinalIgnoreCase);
        if (pos != -1)
            return text.Substring(0, pos);

        return text;
    }

    /// <summary>
    /// Returns parent of a durive or url string. Uses path separator and
    /// forward and backslashes
    /// </summary>
    /// <param name="text"></param>
    /// <param name="separators"></param>
    /// <returns></returns>
    public static string GetParentString(this string text, params char[] separators)
    {
        if (separators.IsEmpty())
            separators = new char[] { '\\', '/' };

        int pos = text.LastIndexOfAny(separators);
        if (pos != -1)
            return text.Substring(0, pos).Trim();

        return text;
    }

    public static string GetFirstWord(this string text)
    {
        return text.GetBeforeString(" ");
    }

    public static string GetLastWord(this string text)
    {
        return text.GetAfterLastString(" ");
    }

    public static int GetWordMatchCount(this string text1, string text2, out int totalWords)
    {
        totalWords = 0;

        if (string.IsNullOrEmpty(text1) || string.IsNullOrEmpty(text2))
            return 0;

        var words1 = text1.Split([' '], StringSplitOptions.RemoveEmptyEntries);
        var words2 = text2.Split([' '], StringSplitOptions.RemoveEmptyEntries);

        totalWords = words1.Length;
        if (totalWords < words2.Length)
            totalWords = words2.Length;

        int matches = 0;
        foreach (string word in words1)
        {
            if (words2.ContainsX(word))
                matches++;
        }

        return matches;
    }

    public static decimal GetWordMatchPct(this string text1, string text2)
    {
        if (string.IsNullOrEmpty(text1) || string.IsNullOrEmpty(text2))
            return 0M;

        int matches = text1.GetWordMatchCount(text2, out int total);

        if (matches <= 0)
            return 0M;

        return ((decimal)matches / (decimal)total) * 100;
    }

    public static string SecurePasswordString(this string connectionString)
    {
        int passPos = connectionString.IndexOf("password=", StringComparison.CurrentCultureIgnoreCase);
        if (passPos == -1)
            return connectionString;

        string start = connectionString.Substring(0, passPos + 9);

        int endPos = connectionString.IndexOf(";", passPos + 9, StringComparison.OrdinalIgnoreCase);
        string end = endPos == -1 ? string.Empty : connectionString.Substring(endPos);

        return start + "********" + end;
    }
    #endregion

    #region String Conversion
    /// <summary>
    /// Converts a comma delimeted list to a generic typed list
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="list"></param>
    /// <param name="split"></param>
    /// <returns></returns>
    public static List<T> StringToList<T>(this string list, params char[] split)
    {
        if (string.IsNullOrEmpty(list))
            return new List<T>(0);

        return ((object)list).ToStringX("").Split(split == null ? new char[] { ',', ';' } : split, StringSplitOptions.RemoveEmptyEntries)
              .Select(x => Conversion.ConvertTo<T>(x, default(T))).Where(x => x != null).ToList();
    }

    public static bool ContainsX(this IEnumerable<string> source, string toCheck, bool caseSensitive = false)
    {
        if (string.IsNullOrEmpty(toCheck))
            return false;

        foreach (var str in source)
        {
            if (str.EqualsX(toCheck, caseSensitive))
                return true;
        }

        return false;
    }

    public static bool ContainsPatterns(this IEnumerable<string> source, string toCheck)
    {
        foreach (var originalPattern in source)
        {
            string pattern = originalPattern;

            string endsWith = pattern.EndsWith("*") ? pattern.Substring(0, pattern.Length - 1) : null;
            string startsWith = pattern.StartsWith("*") ? pattern.Substring(1) : null;

            if (endsWith != null)
            {
                if (!toCheck.StartsWithX(endsWith))
                    continue;
            }
            else if (startsWith != null)
            {
                if (!toCheck.EndsWithX(startsWith))
                    continue;
            }
            else if (!toCheck.EqualsX(pattern))
                continue;

            return true;
        }

        return false;
    }

    /// <summary>
    /// Splits a domain account ('domain\user') into its
    /// components.
    /// 
    /// If no domain name is found in the input the original
    /// (username) value is returned and domain is empty.
    /// </summary>
    /// <param name="domainAccount"></param>
    /// <param name="domainName"></param>
    /// <param name="userName"></param>
    public static void SplitDomainAndUsername(this string domainAccount, out string domainName, out string userName)
    {
        domainName = string.Empty;
        userName = domainAccount;

        if (domainAccount.IndexOf(@"\", StringComparison.Ordinal) <= -1)
            return;

        var accountStrings = domainAccount.Split('\\');

        domainName = accountStrings[0];
        userName = accountStrings[1];
    }

    /// <summary>
    /// Encodes XML special characters like &gt; and &amp; as entities
    /// </summary>
    /// <param name="s"></param>
    /// <returns></returns>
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
            toReturn = toReturn.Replace("'", "&apos;");
        }

        return toReturn;
    }


    /// <summary>
    /// Unescapes XML entities into plain string output
    /// </summary>
    /// <param name="s"></param>
    /// <returns></returns>
    public static string UnescapeXml(this string s)
    {
        string toReturn = s;

        if (!string.IsNullOrEmpty(toReturn))
        {
            // handle predefined xml char entities
            toReturn = toReturn.Replace("&apos;", "'");
            toReturn = toReturn.Replace("&quot;", "\"");
            toReturn = toReturn.Replace("&gt;", ">");
            toReturn = toReturn.Replace("&lt;", "<");
            toReturn = toReturn.Replace("&amp;", "&");
        }

        return toReturn;
    }

    /// <summary>
    /// Unifies Arabic YE and KE character code points to the Persian
    /// short YE ی and KE ک characters.
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    public static string ApplyUnifiedYeKe(this string data)
    {
        if (string.IsNullOrEmpty(data))
            return data;

        return data.Replace("ي", "ی").Replace("ك", "ک");
    }

    static Regex regexNumbers = new Regex(@"^\d+$");

    /// <summary>
    /// Determines if a string contains only digits.
    /// </summary>
    /// <param name="text"></param>
    /// <returns></returns>
    public static bool IsNumericOnly(this string text)
    {
        return regexNumbers.IsMatch(text);
    }

    /// <summary>
    /// Checks whether the string contains digits
    /// </summary>
    /// <param name="text"></param>
    /// <returns></returns>
    public static bool ContainsNumeric(this string text)
    {
        foreach (var ch in text)
        {
            if (char.IsNumber(ch))
                return true;
        }

        return false;
    }


    /// <summary>
    /// Removes all non-number values from a string
    /// so only numbers remain.
    /// </summary>
    /// <param name="value"></param>
    /// <param name="includePeriod"></param>
    /// <param name="includeSep"></param>
    /// <returns></returns>
    public static string GetNumbersOnly(this string value, bool includePeriod = false, bool includeSep = false)
    {
        string outString = string.Empty;

        foreach (var ch in value ?? string.Empty)
        {
            if (char.IsNumber(ch) ||
                (includePeriod && ch == '.') || (includeSep && ch == '-'))
                outString += ch;
        }

        if (includePeriod)
            outString = outString.Trim('.');

        return outString;
    }

    /// <summary>
    /// Splits a string of character separated values.
    /// 
    /// You can specify a totalCount as well as a default value to pad
    /// the list out if the actual elements are fewer than totalCount
    /// items.
    /// </summary>
    /// <param name="text"></param>
    /// <param name="sep"></param>
    /// <param name="trim"></param>
    /// <param name="totalCount"></param>
    /// <param name="defaultValue"></param>
    /// <returns></returns>
    public static List<string> SplitList(this string text, char[] sep, bool trim = true, int totalCount = 0, string defaultValue = "")
    {
        if (string.IsNullOrEmpty(text))
            return new List<string>(0);

        var list = (text ?? string.Empty).Split(sep, StringSplitOptions.RemoveEmptyEntries).Select(x =>
        {
            return trim ? x.Trim() : x;
        }).ToList();

        while (totalCount != 0 && list.Count < totalCount)
            list.Add(defaultValue);

        return list;
    }

    /// <summary>
    /// Splits a string of character separated values.
    /// 
    /// You can specify a totalCount as well as a default value to pad
    /// the list out if the actual elements are fewer than totalCount
    /// items.
    /// </summary>
    /// <param name="text"></param>
    /// <param name="sep"></param>
    /// <param name="trim"></param>
    /// <param name="totalCount"></param>
    /// <param name="defaultValue"></param>
    /// <returns></returns>
    public static List<string> SplitList(this string text, char sep, bool trim = true, int totalCount = 0, string defaultValue = "")
    {
        return text.SplitList(new char[] { sep }, trim, totalCount, defaultValue);
    }

    /// <summary>
    /// Splits a list of strings by New line.
    /// </summary>
    /// <param name="text"></param>
    /// <returns></returns>
    public static List<string> SplitLines(this string text)
    {
        return text.SplitList(new[] { '\r', '\n' });
    }

    /// <summary>
    /// Splits a string into a list of comma separated values.
    /// </summary>
    /// <param name="text"></param>
    /// <returns></returns>
    public static List<string> SplitCSV(this string text)
    {
        Regex commaSplitter = new Regex(@",(?=(?:[^\""]*\""[^\""]*\"")*(?![^\""]*\""))");
        return commaSplitter.Split(text).ToList();
    }


    public static string GetAttributeValue(this string html, string attribute)
    {
        html = html.Replace(" =", "=").Replace("= ", "=");

        // Gets rid of nested quotes in tag so that we can clearly find attribute values
        int pos = html.IndexOf(attribute, StringComparison.InvariantCultureIgnoreCase);
        if (pos != -1)
            pos = html.IndexOfAny(new char[] { '>', '<' }, pos);
        if (pos != -1)
            html = html.Substring(0, pos);

        // first match that has a quote
        string pattern = attribute + @"=('|"")(?<" + attribute + @">.*?)('|"").*?";
        Match match = Regex.Match(html, pattern, RegexOptions.IgnoreCase);
        string value = html;

        if (!html.StartsWithX("http") && !html.StartsWithX("ftp"))
        {
            if (!match.Success)
            {
                pattern = attribute + @"=(""|'|.*)(?<" + attribute + @">.*?)(""|'|>|/ |.*).*?";
                match = Regex.Match(html, pattern, RegexOptions.IgnoreCase);
            }


            // now check for nested quotes: onclick=\"window.open('ARService.asmx/ParseValue?value=110&mode=JQuery', '_self');\"
            if (!match.Success)
            {
                pattern = @"("")" + attribute + @"("")" +
                            @":(""" + @")(?<" + attribute + @">.*?)(""" + @").*?";
                match = Regex.Match(html, pattern, RegexOptions.IgnoreCase);
            }

            if (match.Success)
            {
                value = (match.Groups.Cast<Group>().ToList().Skip(1).ToList().OrderByDescending(x => x.Value.Length).ToList()).First().Value;
            }
        }
        // strip off trailing HTML tags or measurement symbols
        pos = value.IndexOfAny(['<', '>', '"', '\'']);
        if (pos != -1)
            value = value.Substring(0, pos);

        // in case a tag has a space inside the url
        pos = value.IndexOf("/ ");
        if (pos != -1)
            value = value.Substring(0, pos);



        // for more complex tags break at the first space input/a doesn't make sense
        pattern = "( ).*(=).*";
        match = Regex.Match(value, pattern, RegexOptions.IgnoreCase);
        if (match.Success)
        {
            string val = (match.Groups.Cast<Group>().ToList().OrderByDescending(x => x.Value.Length).ToList()).First().Value;
            pos = value.IndexOf(val, StringComparison.Ordinal);

            if (pos != -1)
                value = value.Substring(0, pos);
        }

        return value;
    }

    /// <summary>
    /// Removes trailing and leading quotes and HTML quote escapes from an
    /// unparsed string. Useful for handling sanitized URLs where html
    /// sniffing only comes out to the attribute level leaving code HREFs
    /// and SRCs with extraneous content.
    /// </summary>
    /// <param name="line"></param>
    /// <returns></returns>
    public static string GetCleanUrl(this string line)
    {
        if (!string.IsNullOrEmpty(line))
        {
            line = line
                .Replace("&quot;", "\"")
                .Replace("&#39;", "'")
                .Replace("%22", "\"")
                .Replace("%20", " ")
                .Replace("%2B", "+")
                .Replace("&#x2F;", "/")
                .Replace("\\/", "/");

            line = line.Trim('"', '\'');
        }

        return line;
    }

    public static bool IsPartialyChanged(this string current, string last)
    {
        return (current != last && last.StartsWith(current));
    }

    public static string GetFileNameFromContentDisposition(this string contentDisposition)
    {
        if (string.IsNullOrEmpty(contentDisposition))
            return null;

        var items = contentDisposition.Split([';'], StringSplitOptions.RemoveEmptyEntries);
        foreach (var item in items)
        {
            if (item.Trim().StartsWithX("filename="))
                return item.Trim().Substring(9).Trim(' ', '\"');
        }

        return null;
    }

    public static string GetFileNameFromUrl(this string url)
    {
        url = GetCleanUrl(url);

        string urlExtension = url;

        urlExtension = urlExtension.GetAfterLastString("?");
        urlExtension = urlExtension.GetAfterLastString("=");


        var ext = urlExtension.GetExtension(false);
        if (ext.Length != 3 || urlExtension == "." + ext)
        {
            urlExtension = url.GetBeforeLastString("?");
            ext = urlExtension.GetExtension(false);

            if (ext.Length != 3)
            {
                urlExtension = urlExtension.GetBeforeLastString("/");
                ext = urlExtension.GetExtension(false);
            }
        }

        if (ext.Length == 3)
            return Path.GetFileName(urlExtension);

        urlExtension = urlExtension.GetBeforeLastString("?");
        urlExtension = urlExtension.GetAfterLastString("/");

        if (!string.IsNullOrEmpty(urlExtension) && Path.HasExtension(urlExtension))
            return urlExtension;

        return null;
    }

    /// <summary>
    /// Checks a string for binary content in the first N characters
    /// </summary>
    /// <param name="str"></param>
    /// <returns></returns>
    public static bool ContainsBinaryData(this string str, int maxCheckLength = 2048)
    {
        return str.IndexOfBinaryData(maxCheckLength) >= 0;
    }


    /// <summary>
    /// Checks a string for binary content in the first N characters
    /// </summary>
    /// <param name="str"></param>
    /// <param name="maxCheckLength"></param>
    /// <returns></returns>

    public static int IndexOfBinaryData(this string str, int maxCheckLength = 2048)
    {
        // check up to the first 2048 bytes (or string length, whichever is less)
        string check = (maxCheckLength > 0 && maxCheckLength <= str.Length) ? str.Substring(0, maxCheckLength) : str;
        int pos = -1;
        foreach (char ch in check)
        {
            pos++;

            // control characters are those below 32 (32=space), and anything above 126 is outside printable ASCII
            // just make sure that the byte isn't a CR or LF while we're at it..
            if ((ch < ' ' || ch > '~') && ch != '\n' && ch != '\r')
                return pos;
        }

        return -1;
    }

    /// <summary>
    /// Checks to see if value doesn't contain any binary content. If
    /// content exists returns null if not returns the same string.
    /// 
    /// Note: Essentially useful for Getting string content and making
    /// sure that no binary data was included.
    /// </summary>
    /// <param name="content"></param>
    /// <returns></returns>
    public static string GetStringContent(this string content)
    {
        if (!content.ContainsBinaryData(4))
            return content;

        return null;
    }



    #endregion
}

public static class StringValidationExtensions
{
    static readonly TimeSpan RegExTimeout = new TimeSpan(0, 0, 20);

    /// <summary>
    /// Determines whether a string is a valid regex expression
    /// </summary>
    /// <param name="pattern"></param>
    /// <returns></returns>
    public static bool IsValidRegex(this string pattern)
    {
        if (string.IsNullOrEmpty(pattern))
            return false;

        try
        {
            Regex.Match(string.Empty, pattern, RegexOptions.None, RegExTimeout);
        }
        catch (Exception)
        {
            return false;
        }

        return true;
    }

    static readonly Regex EmailRegex = new Regex(@"^[\w-\.]+@([\w-]+\.)+[\w-]{2,4}$");

    public static bool IsValidEmailAddress([NotNullWhen(true)] this string text)
    {
        bool valid = !string.IsNullOrWhiteSpace(text) && EmailRegex.IsMatch(text);
        return valid;
    }

    /// <summary>
    /// Determines whether a httpUrl is valid or not.
    /// You can optionally specify whether the URL is required
    /// </summary>
    /// <param name="url"></param>
    /// <param name="isRequired"></param>
    /// <returns></returns>
    public static bool IsValidUrl([NotNullWhen(true)] this string url, bool isRequired = true)
    {
        if (string.IsNullOrWhiteSpace(url))
            return !isRequired;

        // Invalid Path chars
        if (!Uri.IsWellFormedUriString(url, UriKind.RelativeOrAbsolute))
            return false;

        Uri uri = new Uri(url, UriKind.RelativeOrAbsolute);

        // Allow partial URLs that start with www.
        if (!uri.IsAbsoluteUri && url.StartsWithX("www."))
            return true;

        return uri.IsAbsoluteUri;
    }

    /// <summary>
    /// Checks if a phone number is valid by ensuring
    /// that the content consists of at least 5 digits with
    /// an optional leading + (international access).
    /// </summary>
    /// <param name="text"></param>
    /// <returns></returns>
    public static bool IsValidPhoneNumber([NotNullWhen(true)] this string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        string num = text.Trim();
        if (num.StartsWith("+"))
            num = num.Substring(1);

        if (num.Length < 5)
            return false;

        return num.IsNumericOnly();
    }

    /// <summary>
    /// Determines whether the input text is a valid domain\account
    /// </summary>
    /// <param name="text"></param>
    /// <returns></returns>
    public static bool IsValidDomainAccount([NotNullWhen(true)] this string text)
    {
        return !string.IsNullOrWhiteSpace(text) && text.Split(['\\'], StringSplitOptions.RemoveEmptyEntries).Length == 2;
    }

    /// <summary>
    /// Determines whether the input text is a valid full name.
    /// 
    /// Full name consists of at two words.
    /// </summary>
    /// <param name="text"></param>
    /// <returns></returns>
    public static bool IsValidFullName([NotNullWhen(true)] this string text)
    {
        return !string.IsNullOrWhiteSpace(text) && text.Split([' '], StringSplitOptions.RemoveEmptyEntries).Length > 1;
    }
}

public static class UriExtensions
{
    public static Uri GetHostUri(this Uri uri)
    {
        return new Uri(uri.Scheme + @"://" + uri.Authority);
    }

    public static Uri GetUriNoQuery(this Uri uri)
    {
        return new Uri(uri.Scheme + @"://" + uri.Authority.TrimEndSlash() + uri.AbsolutePath);
    }

    public static Uri GetParentUri(this Uri uri)
    {
        return new Uri(uri.ToString().GetParentString());
    }

    /// <summary>
    /// Returns a combined URL based on a URL1, URL2 where URL1 is
    /// the base path and URL2 is the new path. This can be used to append
    /// paths to URLs.
    /// </summary>
    /// <param name="url1"></param>
    /// <param name="url2"></param>
    /// <returns></returns>
    public static Uri GetCombinedUri(this string url1, string url2)
    {
        var uri1 = new Uri(url1);

        string rootPath = uri1.PathAndQuery.Trim('/');
        if (!string.IsNullOrEmpty(rootPath))
            rootPath += "/";

        url2 = url2.TrimStart('/');

        return new Uri(uri1.GetHostUri()?.ToString() + rootPath + url2);
    }

    public static string UrlToFilePath(this string url)
    {
        Uri uri = new Uri(url, UriKind.RelativeOrAbsolute);

        if (!uri.IsAbsoluteUri)
            return WebUtility.HtmlEncode(url).Replace('/', '\\');

        return WebUtility.HtmlEncode(uri.AbsoluteUri).Replace('/', '\\');
    }

    /// <summary>
    /// Replaces 10 digit numeric query string values with the current unix time
    /// </summary>
    /// <param name="fullUrl"></param>
    /// <returns></returns>
    public static string AdjustExpirationUrl(this string fullUrl)
    {
        string url = string.Empty;
        int pos = fullUrl.IndexOf('?');
        if (pos == -1)
            return fullUrl;

        string server = fullUrl.Substring(0, pos);
        var qsItems = fullUrl.Substring(pos + 1)
                             .Split('&');

        foreach (string qsItem in qsItems)
        {
            string item = qsItem;
            if (string.IsNullOrEmpty(item))
                continue;

            pos = item.IndexOf('=');
            if (pos != -1)
            {
                string key = item.Substring(0, pos);
                string value = item.Substring(pos + 1);

                // numeric values of unix time length are treated as expiration stamps
                bool isId = value.IsNumericOnly() && value.Length == 10;
                if (isId)
                {
                    long unix = DateTime.Now.ToUnixTime(); // totalSeconds
                    item = $"{key}={unix}";
                }
            }
            url += item + "&";
        }

        if (url.EndsWith("&"))
            url = url.Substring(0, url.Length - 1);

        url = server + "?" + url;
        return url;
    }

    public static string UrlDecode(this string url, bool force = false)
    {
        if ((!force) && url.IndexOf('%') == -1)
            return url;

        return WebUtility.UrlDecode(url);
    }

    public static string UrlEncode(this string url)
    {
        return WebUtility.UrlEncode(url);
    }
}
