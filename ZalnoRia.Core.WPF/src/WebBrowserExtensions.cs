/*
 * Lets a WebBrowser navigate with a custom User-Agent header, and finds the first WebBrowser
 * inside a visual element.
 */
using ZalnoRia.Core.WPF.Helpers;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace ZalnoRia.Core.WPF
{
    public static class WebBrowserExtensions
    {
        private static string? _userAgent = "Mozilla/5.0 (compatible; MSIE 10.0; Windows NT 6.1; Trident/6.0)";
        private static bool _isUserAgentSet = false;
        public static void SetUserAgent(this WebBrowser webBrowser, string userAgent)
        {
            _userAgent = userAgent;
            // Each browser keeps a single handler. The user agent is static, so the last value set
            // applies to all browsers.
            webBrowser.Navigating -= WebBrowserOnNavigating;
            webBrowser.Navigating += WebBrowserOnNavigating;
        }
        private static void WebBrowserOnNavigating(object sender, NavigatingCancelEventArgs e)
        {
            var webBrowser = (WebBrowser)sender;

            // The flag is shared by all browsers. On the first Navigating event the navigation is
            // cancelled and repeated with the header. That repeat raises Navigating again, finds
            // the flag set, lets the navigation proceed and clears the flag for the next one.
            if (!_isUserAgentSet)
            {
                _isUserAgentSet = true;
                e.Cancel = true;
                webBrowser.Navigate(e.Uri.OriginalString, null, null, "User-Agent: " + _userAgent);
            }
            else
            {
                _isUserAgentSet = false;
            }
        }

        public static WebBrowser? GetBrowser(this DependencyObject element)
        {
            // Returns null when the element contains no WebBrowser.
            return UIHelper.FindChilds<WebBrowser>(element).FirstOrDefault();
        }
    }
}
