/*
 * Hosts a WebView2 login page for a LoginViewModel taken from DataContext. Loading sets up the
 * browser once, with the view model's user data folder, and opens the login URL. After that, each
 * navigation shows the browser unless its address exactly equals the redirect URL. A successful
 * arrival at that URL reads the page's body HTML through script, hands it to the view model, and
 * sets the dialog result to success or failure.
 */
using System;
using System.Linq;
using System.Windows;
using ZalnoRia.Core.WPF;
using Microsoft.Web.WebView2.Core;
using FENDANIA.App.UI.ViewModels;
using Microsoft.Web.WebView2.Wpf;

namespace FENDANIA.App.Views
{
    public partial class LoginWindow : Window
    {
        private LoginViewModel? _model;
        private Uri? _loginUri;
        private string? _loginRedirectUrl;

        public LoginWindow()
        {
            InitializeComponent();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Without a LoginViewModel or a login URL, the window stays blank and nothing is
            // navigated.
            if (DataContext is not LoginViewModel model || string.IsNullOrEmpty(model.LoginPageFullUrl?.AbsoluteUri))
            {
                return;
            }

            _model = model;

            // The environment and the request filter are created only when no core exists yet, so
            // a window that loads again reuses them.
            if (webView.CoreWebView2 == null)
            {
                var env = await CoreWebView2Environment.CreateAsync(browserExecutableFolder: null, userDataFolder: model.BrowserUserDataFolder);
                await webView.EnsureCoreWebView2Async(env);
                webView.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            }

            _loginRedirectUrl = _model.LoginRedirectUrl;
            _loginUri = _model.LoginPageFullUrl;
            webView.CoreWebView2.Navigate(_loginUri.AbsoluteUri);
        }

        private async void webView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // The browser is hidden while it shows the redirect page, whose body is read rather
            // than shown.
            webView.Visibility = webView.Source.AbsoluteUri != _loginRedirectUrl ? Visibility.Visible : Visibility.Hidden;

            if (webView.Source.AbsoluteUri != _loginRedirectUrl) return;

            if (e.IsSuccess)
            {
                try
                {
                    // ExecuteScriptAsync returns its result JSON-encoded, so the HTML reaches
                    // SetCookieResult as a quoted string literal.
                    var html = await webView.CoreWebView2.ExecuteScriptAsync("document.body.outerHTML");
                    await _model!.SetCookieResult(html);
                    DialogResult = true;
                }
                catch (Exception ex)
                {
                    ex.ShowErrorMessageBox(true, "Login error");
                    DialogResult = false;
                }
            }
            else
                DialogResult = false;
        }

        private void webView_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            webView.Visibility = webView.Source.AbsoluteUri != _loginRedirectUrl ? Visibility.Visible : Visibility.Hidden;
        }
    }
}
