/*
 * Helpers that clean up lists of link strings and detect links on MEGA hosts.
 */
using System.Net.Http.Headers;

namespace ZalnoRia.Core.Web;

public static class UriExtensions
{
    /// <summary>
    /// Drops empty links, links that are not absolute, and case-insensitive duplicates, keeping the
    /// first spelling seen. The result is sorted with the default string comparer.
    /// </summary>
    public static List<string> GetValidLinks(this IEnumerable<string> links)
    {
        var linkList = links.ToList();
        var validLinks = new List<string>(linkList.Count);
        foreach (var link in linkList)
        {
            if (string.IsNullOrEmpty(link)) continue;

            if (!Uri.IsWellFormedUriString(link, UriKind.Absolute)) continue;

            if (validLinks.Any(x => x.Equals(link, StringComparison.OrdinalIgnoreCase)))
                continue;
            
            validLinks.Add(link);
        }

        return validLinks.OrderBy(x => x).ToList();
    }

    /// <summary>
    /// True for any host starting with "mega." except for the one installer URL that is excluded.
    /// </summary>
    public static bool IsUrlMega(this Uri uri)
    {
        return uri.Host.StartsWith("mega.", StringComparison.OrdinalIgnoreCase) &&
               !uri.AbsoluteUri.Equals("https://mega.nz/MEGAsyncSetup64.exe",
                   StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsUrlMega(this string url)
    {
        return new Uri(url).IsUrlMega();
    }
}
