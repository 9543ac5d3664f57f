/*
 * Loads, saves and clears the stored access and refresh tokens.
 */
namespace FENDANIA.App.Web.Security;

public interface IAuthTokenStore
{
	Task<StoredTokens?> LoadAsync(CancellationToken ct);
	Task SaveAsync(StoredTokens tokens, CancellationToken ct);
	Task ClearAsync(CancellationToken ct);
}
