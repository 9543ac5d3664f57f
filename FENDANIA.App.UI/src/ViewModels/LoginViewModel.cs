/*
 * Prepares and completes a browser-based login. The constructor requires login page and redirect
 * URLs in the settings, derives a registration URL beside the login page, and ensures the browser
 * user-data folder exists. SetCookieResult pulls the escaped login object out of the returned text
 * and stores it as the login cookie. It then checks the service with a heartbeat, which either
 * closes the root dialog or shows an error.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ZalnoRia.Core;
using ZalnoRia.Core.Common.Json;
using ZalnoRia.Core.WPF;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.Logging;
using FENDANIA.App.Models;
using FENDANIA.App.Web;
using FENDANIA.Models.Shared.Models;

namespace FENDANIA.App.UI.ViewModels
{
  public class LoginViewModel : CommonViewModel
  {

    private RelayCommand _openRegisterPageCommand;

    public LoginViewModel(ILogger logger, SettingsModel settings) : base(logger, settings)
    {
      // Missing or empty URLs stop construction, and the exception names the setting that is
      // missing.
      if (string.IsNullOrEmpty(settings.ClientServerSettings.LoginPageUrl))
      {
        throw new ArgumentNullException("LoginPageUrl");
      }
      if (string.IsNullOrEmpty(settings.ClientServerSettings.LoginRedirectUrl))
      {
        throw new ArgumentNullException("LoginRedirectUrl");
      }
      LoginPageFullUrl = new Uri(settings.ClientServerSettings.LoginPageUrl);
      // The query is dropped and the parent is taken before "/register" is appended, and the
      // result must form an absolute URI.
      RegistrationPagelUrl = new(LoginPageFullUrl.GetUriNoQuery().GetParentUri() + "/register",
        UriKind.Absolute);
      LoginRedirectUrl = settings.ClientServerSettings.LoginRedirectUrl;
      // The folder is created up front so that anything using BrowserUserDataFolder finds it in
      // place.
      if (!FileHelper.DirectoryExists(BrowserUserDataFolder, false))
      {
        FileHelper.CreateDirectory(BrowserUserDataFolder);
      }
    }

    public bool LoginSuccess { get; private set; }

    public Uri LoginPageFullUrl { get; private set; }

    public Uri RegistrationPagelUrl { get; private set; }

    public string LoginRedirectUrl { get; private set; }

    public string BrowserUserDataFolder => Settings.BrowserUserDataFolder;

    public async Task SetCookieResult(string apiResult)
    {
      // Cleared first so that a failure below leaves no earlier credentials behind.
      Settings.LoginCredentials = null;

      // The result is a JSON encoded string. 
      // We need to take out the inner JSON object and unescape it.
      var start = apiResult.IndexOf("{\\");
      // If no "}" is found, IndexOf returns -1 and end becomes 0, which the check below rejects.
      // The cut stops at the first "}" after the start.
      var end = apiResult.IndexOf("}", start + 1) + 1;
      if (start == -1 || end == 0)
      {
        throw new UnauthorizedAccessException("Error logging in.");
      }
      var resultObject = apiResult[start..end];
      // Unescape the inner JSON string
      resultObject = resultObject.Replace("\\\"", "\"");
      var loginResult = resultObject.ReadJson<LoginValue>();
      // The cookie and LoginSuccess are set before the heartbeat, so they stay set even when the
      // service check fails.
      Settings.SetLoginCookie(resultObject);
      LoginSuccess = true;
      using var client = new AppSubmissionClient(Settings.ServiceUrl, loginResult, Logger);
      if (await client.GetHeartBeat())
      {
        Logger.LogInformation("User logged in successfully.");
        // The root dialog closes only after a successful heartbeat and only if it is open.
        if (DialogHost.IsDialogOpen("DialogRoot"))
        {
          DialogHost.Close("DialogRoot");
        }
      }
      else
      {
        var errorMessage = $"Logged in but cannot access api! Logged on as {loginResult.Username}.";
        Logger.LogError(errorMessage);
        errorMessage.ShowErrorBox();
      }
    }

    /// <summary>
    /// Created on first read and then reused. A failure to open the page is logged rather than
    /// rethrown.
    /// </summary>
    public RelayCommand OpenRegisterPageCommand => _openRegisterPageCommand ??= new RelayCommand(() =>
    {
      try
      {
        OpenInternet(RegistrationPagelUrl);
      }
      catch (Exception e)
      {
        Logger.LogError(e, "Cannot open registration page.");
      }
    });
  }
}
