/*
 * Supplies a valid user access token and handles logging out.
 */
namespace FENDANIA.App.Web.Security;

public interface IUserTokenProvider
{
	Task<string?> GetValidAccessTokenAsync(CancellationToken ct);
	Task LogoutAsync(CancellationToken ct);
}
