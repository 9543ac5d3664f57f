/*
 * Token endpoint reply: only the access token is required; other fields may be null and ExpiresIn
 * zero.
 */
namespace FENDANIA.App.Web.Security
{
    public sealed class OidcTokenResponse
    {
        public required string AccessToken { get; init; }
        public string? RefreshToken { get; init; }
        public string? IdToken { get; init; }
        public int ExpiresIn { get; init; }
        public string? TokenType { get; init; }
        public string? Scope { get; init; }
    }
}
