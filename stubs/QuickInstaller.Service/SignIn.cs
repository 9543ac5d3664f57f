// Part of the stand-in for the QuickInstaller web service: the desktop sign-in and the check of each caller's key or token.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using FENDANIA.App.Web;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.IdentityModel.Tokens;

namespace QuickInstaller.Service;

/// <summary>Endpoint metadata: the caller must present an access token the stand-in issued, or (when allowed) the API key.</summary>
public sealed record CallerRequirement(bool ApiKeyAllowed);

/// <summary>
/// The desktop sign-in: authorization code with PKCE, consent given at once for the configured user;
/// access tokens are HS256 JWTs signed with the stand-in's key.
/// </summary>
public sealed class SignIn
{
    /// <summary>
    /// Runs an in-memory PKCE sign-in and checks callers. Authorize accepts only the known client,
    /// a loopback or desktop-callback redirect and an S256 challenge, then stores a one-use code
    /// that lasts five minutes and redirects with it and the state. The desktop callback page
    /// passes code and state on to the protocol URI. Token exchanges a code (client, redirect and
    /// the verifier's SHA-256 must match) or a refresh token, removing each as it is read, for an
    /// HS256 JWT and a fresh refresh token. The RequireCallers middleware uses Admits on endpoints
    /// with CallerRequirement: a bearer token must verify against the shared key and not be
    /// expired; otherwise the API key header is checked where allowed.
    /// </summary>
    public const string AuthorizePath = "/connect/authorize";
    public const string TokenPath = "/connect/token";
    public const string DesktopCallbackPath = "/desktop/callback";
    public const string DesktopProtocolCallback = "qi-desktop://callback";
    public const string ApiKeyHeader = "X-Api-Key";
    public const string EmailClaim = "email";
    /// <summary>The loopback ports ApiClient offers the desktop sign-in.</summary>
    public const int FirstLoopbackPort = 7890, LastLoopbackPort = 7899;
    public static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(5);

    private sealed record PendingCode(string Challenge, string RedirectUri, string ClientId, string Scope, DateTimeOffset ExpiresUtc);
    private sealed record RefreshGrant(string ClientId, string Scope);

    private readonly ConcurrentDictionary<string, PendingCode> _codes = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, RefreshGrant> _refreshTokens = new(StringComparer.Ordinal);
    private readonly SymmetricSecurityKey _key;
    private readonly string _apiKey;
    private readonly string _user;
    private readonly string _email;
    private readonly TimeSpan _tokenLifetime;

    /// <summary>Configuration: apikey, user, email and tokenlifetime (seconds).</summary>
    public SignIn(IConfiguration configuration, byte[] signingKey)
    {
        _key = new SymmetricSecurityKey(signingKey);
        _apiKey = configuration["apikey"] ?? QuickInstallerClientCredentials.ApiKey;
        _user = configuration["user"] ?? "stand-in-user";
        _email = configuration["email"] ?? "user@localhost";
        _tokenLifetime = TimeSpan.FromSeconds(configuration.GetValue("tokenlifetime", 3600));
    }

    /// <summary>Answers 401 to calls of endpoints with a <see cref="CallerRequirement"/> the caller doesn't meet.</summary>
    public void RequireCallers(WebApplication app) =>
        app.Use(async (context, next) =>
        {
            if (context.GetEndpoint()?.Metadata.GetMetadata<CallerRequirement>() is { } requirement && !Admits(context.Request, requirement.ApiKeyAllowed))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                context.Response.Headers.WWWAuthenticate = "Bearer";
                return;
            }

            await next(context);
        });

    /// <summary>A bearer token must be one the stand-in issued and not expired; without one, the API key when it is allowed.</summary>
    public bool Admits(HttpRequest request, bool apiKeyAllowed)
    {
        var authorization = request.Headers.Authorization.ToString();
        if (authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return IsIssued(authorization["Bearer ".Length..].Trim());
        return apiKeyAllowed && request.Headers[ApiKeyHeader] == _apiKey;
    }

    public bool IsIssued(string token)
    {
        try
        {
            new JwtSecurityTokenHandler().ValidateToken(token, new TokenValidationParameters
            {
                IssuerSigningKey = _key,
                ValidAlgorithms = [SecurityAlgorithms.HmacSha256],
                ValidateIssuer = false,
                ValidateAudience = false,
                RequireExpirationTime = true,
                ClockSkew = TimeSpan.Zero,
            }, out _);
            return true;
        }
        catch (Exception exception) when (exception is SecurityTokenException or ArgumentException)
        {
            return false;
        }
    }

    public void Map(WebApplication app)
    {
        app.MapGet(AuthorizePath, Authorize);
        app.MapGet(DesktopCallbackPath, (HttpRequest http) =>
            string.IsNullOrEmpty(http.Query["code"])
                ? Results.BadRequest("Missing code.")
                : Results.Redirect(QueryHelpers.AddQueryString(DesktopProtocolCallback,
                    new Dictionary<string, string?> { ["code"] = http.Query["code"], ["state"] = http.Query["state"] })));
        app.MapPost(TokenPath, Token);
    }

    /// <summary>Consent is given at once: a known client with an allowed redirect and an S256 challenge gets a one-use code.</summary>
    private IResult Authorize(HttpRequest http)
    {
        var query = http.Query;
        string clientId = query["client_id"].ToString(), redirectUri = query["redirect_uri"].ToString(), challenge = query["code_challenge"].ToString();
        if (clientId != QuickInstallerClientCredentials.ClientId)
            return Results.BadRequest("Unknown client_id.");
        if (!IsAllowedRedirect(redirectUri, http))
            return Results.BadRequest("redirect_uri not allowed.");
        if (query["response_type"] != "code" || query["code_challenge_method"] != "S256" || challenge.Length == 0)
            return Results.BadRequest("Needs response_type=code and an S256 code_challenge.");

        foreach (var (stale, _) in _codes.Where(pending => pending.Value.ExpiresUtc < DateTimeOffset.UtcNow))
            _codes.TryRemove(stale, out _);
        var code = RandomToken();
        var scope = query["scope"].ToString();
        _codes[code] = new PendingCode(challenge, redirectUri, clientId, scope.Length > 0 ? scope : QuickInstallerClientCredentials.Scope,
            DateTimeOffset.UtcNow + CodeLifetime);
        return Results.Redirect(QueryHelpers.AddQueryString(redirectUri, new Dictionary<string, string?> { ["code"] = code, ["state"] = query["state"] }));
    }

    /// <summary>The loopback callback on one of ApiClient's ports, or the stand-in's own desktop callback page.</summary>
    private static bool IsAllowedRedirect(string redirectUri, HttpRequest http) =>
        Uri.TryCreate(redirectUri, UriKind.Absolute, out var uri) && uri.Query.Length == 0 && uri.Fragment.Length == 0
        && ((uri.Scheme == Uri.UriSchemeHttp && uri.Host == "127.0.0.1" && uri.Port is >= FirstLoopbackPort and <= LastLoopbackPort
                && uri.AbsolutePath == "/callback")
            || uri == new Uri(ServiceStandIn.BaseUri(http), DesktopCallbackPath.TrimStart('/')));

    private async Task<IResult> Token(HttpRequest http)
    {
        if (!http.HasFormContentType)
            return Error("invalid_request", "The token request must be a form.");

        var form = await http.ReadFormAsync(http.HttpContext.RequestAborted);
        string clientId = form["client_id"].ToString();
        switch (form["grant_type"].ToString())
        {
            case "authorization_code":
                // Removed before it is checked, so a code is good for one attempt only.
                if (!_codes.TryRemove(form["code"].ToString(), out var pending) || pending.ExpiresUtc < DateTimeOffset.UtcNow)
                    return Error("invalid_grant", "Unknown, used or expired code.");
                if (pending.ClientId != clientId || pending.RedirectUri != form["redirect_uri"])
                    return Error("invalid_grant", "client_id or redirect_uri differ from the authorization request.");
                var verifier = form["code_verifier"].ToString();
                if (verifier.Length is < 43 or > 128 || Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) != pending.Challenge)
                    return Error("invalid_grant", "code_verifier does not match the code_challenge.");
                return Tokens(http, pending.ClientId, pending.Scope);

            case "refresh_token":
                // A refresh token is used once; the answer carries its successor.
                if (!_refreshTokens.TryRemove(form["refresh_token"].ToString(), out var grant) || (clientId.Length > 0 && clientId != grant.ClientId))
                    return Error("invalid_grant", "Unknown or used refresh token.");
                return Tokens(http, grant.ClientId, grant.Scope);

            default:
                return Error("unsupported_grant_type", "grant_type must be authorization_code or refresh_token.");
        }
    }

    private IResult Tokens(HttpRequest http, string clientId, string scope)
    {
        var now = DateTime.UtcNow;
        var accessToken = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
            issuer: ServiceStandIn.Issuer(http),
            audience: clientId,
            claims:
            [
                new Claim("sub", _user),
                new Claim(EmailClaim, _email),
                new Claim("preferred_username", _user),
                new Claim("jti", RandomToken()),
            ],
            notBefore: now,
            expires: now + _tokenLifetime,
            signingCredentials: new SigningCredentials(_key, SecurityAlgorithms.HmacSha256)));
        var refreshToken = RandomToken();
        _refreshTokens[refreshToken] = new RefreshGrant(clientId, scope);
        return ServiceStandIn.Json(new
        {
            access_token = accessToken,
            refresh_token = refreshToken,
            id_token = accessToken,
            expires_in = (int)_tokenLifetime.TotalSeconds,
            token_type = "Bearer",
            scope,
        });
    }

    private static IResult Error(string error, string description) =>
        ServiceStandIn.Json(new { error, error_description = description }, StatusCodes.Status400BadRequest);

    private static string RandomToken() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
}
