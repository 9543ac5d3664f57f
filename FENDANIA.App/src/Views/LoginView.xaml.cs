/*
 * Hosts the sign-in page in a WebView2 control for a LoginViewModel. On load it creates the
 * browser once, using the model's user data folder, and opens the login URL. The control hides
 * itself while on the redirect URL, where the page's body HTML is read and handed to the model.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using FENDANIA.App.UI.ViewModels;
using Visibility = System.Windows.Visibility;

namespace FENDANIA.App.Views;

public partial class LoginView
{
    private LoginViewModel? _model;
    private Uri _loginUri;
    private string _loginRedirectUrl;

    public LoginView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Does nothing until the DataContext is a LoginViewModel with a login URL. A later Loaded
    /// event reuses the existing browser and only navigates again.
    /// </summary>
    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is not LoginViewModel model || string.IsNullOrEmpty(model.LoginPageFullUrl?.AbsoluteUri))
        {
            return;
        }

        _model = model;
        if (webView.CoreWebView2 == null)
        {
            var env = await CoreWebView2Environment.CreateAsync(null, model.BrowserUserDataFolder);
            await webView.EnsureCoreWebView2Async(env);
            // Requests of every kind match this filter, so the browser raises WebResourceRequested
            // for all of them.
            webView.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        }

        _loginRedirectUrl = _model!.LoginRedirectUrl;
        _loginUri = _model.LoginPageFullUrl!;
        webView.CoreWebView2.Navigate(_loginUri.AbsoluteUri);
    }

    private async void webView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        var visibility = webView.Source.AbsoluteUri != _loginRedirectUrl ? Visibility.Visible : Visibility.Collapsed;
        webView.Visibility = visibility;
        if (webView.Source.AbsoluteUri != _loginRedirectUrl)
        {
            return;
        }

        if (e.IsSuccess)
        {
            try
            {
                // ExecuteScriptAsync returns the body JSON-encoded, and SetCookieResult gets it
                // unchanged. Any failure shows a login error box.
                var result = await webView.CoreWebView2.ExecuteScriptAsync("document.body.outerHTML");
                await _model!.SetCookieResult(result);
            }
            catch (Exception ex)
            {
                ZalnoRia.Core.WPF.MessageBoxExtensions.ShowErrorMessageBox(ex, true, "Login error");
            }
        }
    }

    private void webView_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
    {
        webView.Visibility = webView.Source.AbsoluteUri != _loginRedirectUrl ? Visibility.Visible : Visibility.Collapsed;
    }
}
