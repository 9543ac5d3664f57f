/*
 * Throws FormatException when the URL's scheme is not in the list; the comparison is exact, and
 * Uri.Scheme is lowercase.
 */
using System;
using System.Linq;

namespace ZalnoRia.Core;

public static class UrlValidator
{
    public static void ValidateUrlSchemes(
        string url, string[] supportedSchemes)
    {
        var uri = new Uri(url);
        if (!supportedSchemes.Any(x => x == uri.Scheme))
            throw new FormatException(
                "The url provided is not valid: " + uri);
    }
}
