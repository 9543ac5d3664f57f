namespace FENDANIA.Models.Shared.Models;

/// <summary>
/// The signed-in user as the login page's result gives it (user name and token); the settings
/// keep it as the login cookie.
/// </summary>
public class LoginValue : AuthenticatedApp
{
}
