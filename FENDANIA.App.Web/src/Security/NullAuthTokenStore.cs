/*
 * Token store that keeps nothing: loading yields no tokens, clearing does nothing, and saving
 * always throws, since the headless API client has no user tokens to keep.
 */
namespace FENDANIA.App.Web.Security
{
    public sealed class NullAuthTokenStore : IAuthTokenStore
    {
        public Task<StoredTokens?> LoadAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            return Task.FromResult<StoredTokens?>(null);
        }

        public Task SaveAsync(StoredTokens tokens, CancellationToken ct)
        {
            throw new InvalidOperationException("The headless API client cannot persist user tokens.");
        }

        public Task ClearAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            return Task.CompletedTask;
        }
    }
}
