/*
 * Builds search addresses for Google, Google Images and two program lookup sites, escaping the
 * query text, and opens each in the default browser through OpenUrl.
 */
using ZalnoRia.Core;

namespace ZalnoRia.Core.WPF;

/// <summary>Looks an app or a process up on the web, in the user's browser.</summary>
public static class SearchWeb
{
    /// <summary>
    /// A null text becomes an empty, escaped query.
    /// </summary>
    public static string GetGoogleSearchUrl(string? text) => "https://www.google.com/search?q=" + Uri.EscapeDataString(text ?? string.Empty);

    /// <summary>
    /// Appending tbm=isch turns the same Google query into an image search.
    /// </summary>
    public static string GetGoogleSearchImageUrl(string? text) => GetGoogleSearchUrl(text) + "&tbm=isch";

    public static void SearchGoogle(string? text, bool images = false) =>
        (images ? GetGoogleSearchImageUrl(text) : GetGoogleSearchUrl(text)).OpenUrl();

    public static void SearchProcessInfo(string processName) =>
        ("https://www.processlibrary.com/en/search/?q=" + Uri.EscapeDataString(processName)).OpenUrl();

    public static void SearchShouldIRemoveIt(string? appName) =>
        ("https://www.shouldiremoveit.com/search.aspx?q=" + Uri.EscapeDataString(appName ?? string.Empty)).OpenUrl();
}
