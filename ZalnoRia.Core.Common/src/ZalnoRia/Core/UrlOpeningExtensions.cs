using System.Diagnostics;

namespace ZalnoRia.Core;

/// <summary>Opens a web address in the user's default browser.</summary>
public static class UrlOpeningExtensions
{
    public static void OpenUrl(this Uri uri) => Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();

    public static void OpenUrl(this string url) => new Uri(url, UriKind.Absolute).OpenUrl();
}
