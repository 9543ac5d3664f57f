/*
 * Builds an HTML anchor wrapping content around url, adding a target attribute only when newPage
 * is true.
 */
namespace ZalnoRia.Core;

public static class MarkupExtensions
{
    public static string GetHtmlLink(
        this string content, string url, 
        bool newPage)
    {
        return "<a " + 
               (newPage ? "target=\"blank\" " : string.Empty) +
               "href=\"" + url + "\">" + content + "</a>";
    }
}
