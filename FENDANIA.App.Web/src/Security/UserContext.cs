/*
 * Keeps the signed-in user's identity, built from claims in an access token that is only parsed,
 * not validated. LoadFromStoreAsync reads the stored token without any network call, while
 * EnsureAuthenticatedAsync gets a valid token from the provider. Both pass the token through
 * TryReadUserContextFromAccessToken and then SetCurrent. SetCurrent updates the shared value under
 * _gate and raises Changed, and Current reads it under the same lock.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FENDANIA.App.Web.Security
{
    public sealed record UserContext(string UserId, string? Email, string? UserName);

    public sealed class UserContextService : IUserContextService
    {
        private readonly IAuthTokenStore _tokenStore;
        private readonly IUserTokenProvider _tokenProvider;

        private UserContext? _current;
        private readonly object _gate = new();

        public UserContextService(IAuthTokenStore tokenStore, IUserTokenProvider tokenProvider)
        {
            _tokenStore = tokenStore;
            _tokenProvider = tokenProvider;
        }

        public UserContext? Current
        {
            get
            {
                lock (_gate) return _current;
            }
        }

        public event EventHandler<UserContext?>? Changed;

        public async Task LoadFromStoreAsync(CancellationToken ct)
        {
            var stored = await _tokenStore.LoadAsync(ct);
            // A missing stored entry and an empty token both clear the user rather than throwing.
            if (string.IsNullOrEmpty(stored?.AccessToken))
            {
                SetCurrent(null);
                return;
            }

            // No network call. If token text is malformed, treat as anonymous.
            var user = TryReadUserContextFromAccessToken(stored.AccessToken!);
            SetCurrent(user);
        }

        public async Task EnsureAuthenticatedAsync(CancellationToken ct)
        {
            // Ensures a valid access token exists.
            var accessToken = await _tokenProvider.GetValidAccessTokenAsync(ct).ConfigureAwait(false);
            // A token that parses but lacks a sub claim still leaves the user null here.
            var user = TryReadUserContextFromAccessToken(accessToken);
            SetCurrent(user);
        }

        public async Task LogoutAsync(CancellationToken ct)
        {
            // Clear local session (token store) and attempt IAM logout via provider.
            await _tokenStore.ClearAsync(ct).ConfigureAwait(false);
            // The store is cleared first, so if that throws, the provider logout is not attempted.
            // Current is not changed by this method.
            await _tokenProvider.LogoutAsync(ct).ConfigureAwait(false);
        }

        private void SetCurrent(UserContext? next)
        {
            lock (_gate)
            {
                var old = _current;
                // When next equals the old value, the old instance is kept, though Changed below
                // still passes next.
                if (!AreEqual(old, next))
                {
                    _current = next;
                }
            }

            // Changed is raised outside the lock, so handlers never run while holding _gate. It is
            // raised on every call, even when nothing changed, so subscribers may see repeats.
            Changed?.Invoke(this, next);
        }

        private static bool AreEqual(UserContext? a, UserContext? b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a is null || b is null) return false;
            return string.Equals(a.UserId, b.UserId, StringComparison.Ordinal) &&
                string.Equals(a.Email, b.Email, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(a.UserName, b.UserName, StringComparison.Ordinal);
        }

        private static UserContext? TryReadUserContextFromAccessToken(string accessToken)
        {
            if (string.IsNullOrWhiteSpace(accessToken)) return null;

            JwtSecurityToken jwt;
            try
            {
                var handler = new JwtSecurityTokenHandler();
                // ReadJwtToken only decodes the header and payload. Signature, issuer and expiry
                // are not checked, so these claims describe the token rather than a verified
                // identity.
                jwt = handler.ReadJwtToken(accessToken);
            }
            catch
            {
                // Invalid token format; treat as anonymous.
                return null;
            }

            // The standard OpenID "sub" claim (unique identifier).
            var userId = jwt.Claims.FirstOrDefault(x => x.Type == "sub")?.Value;
            // Without a subject identifier the token yields no user at all, never a context
            // holding only an email or a name.
            if (string.IsNullOrWhiteSpace(userId)) return null;

            // Email
            var email = jwt.Claims.FirstOrDefault(x => x.Type == "email")?.Value
                    ?? jwt.Claims.FirstOrDefault(x => x.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress")?.Value;

            // User name / preferred username
            var userName = jwt.Claims.FirstOrDefault(x => x.Type == "preferred_username")?.Value
                    ?? jwt.Claims.FirstOrDefault(x => x.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name")?.Value;

            return new UserContext(userId, email, userName);
        }
    }
}
