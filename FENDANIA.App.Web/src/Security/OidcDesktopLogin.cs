/*
 * Runs a browser-based authorization code sign-in with PKCE for the desktop app and returns the
 * token endpoint's reply. LoginAsync lets one login run at a time, then tries a custom URL
 * protocol: when it can be registered for the current user, the browser goes to the issuer with a
 * redirect to desktop/callback and the callback is received through ProtocolCallbackBroker. If
 * registration fails, the callback doesn't arrive in time or the broker fails, it falls back to a
 * loopback listener redirect. Either way the code and its verifier are then posted to the token
 * endpoint.
 */
using ZalnoRia.Core;
using ZalnoRia.Core.WPF;
using ZalnoRia.Core.WPF.Localization;
using Microsoft.Extensions.Logging;
using FENDANIA.App.Web.Security.Protocol;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web;
using System.Windows;

namespace FENDANIA.App.Web.Security
{
    public static class OidcDesktopLogin
    {
        /// <summary>
        /// Lets only one sign-in run at a time in the process; a second caller waits, cancellably,
        /// until the first releases it in the finally block.
        /// </summary>
        private static readonly SemaphoreSlim _loginLock = new(1, 1);

        public static async Task<OidcTokenResponse> LoginAsync(
            Uri issuerBaseUri,
            string clientId,
            int[] loopbackPorts,
            TimeSpan timeout,
            ILogger logger,
            CancellationToken ct)
        {
            logger.LogDebug("Desktop LoginAsync executed");
            await _loginLock.WaitAsync(ct);
            try
            {
                // The protocol path is used only when the executable's path is known and
                // registration succeeds; otherwise control goes straight to the loopback flow at
                // the end.
                var exePath = Process.GetCurrentProcess().MainModule?.FileName;
                bool protocolReady = !string.IsNullOrWhiteSpace(exePath)
                    && FENDANIA.App.Web.Security.Protocol.ProtocolRegistration.TryRegisterQiDesktopProtocolForCurrentUser(exePath!);

                if (protocolReady)
                {
                    // The name includes the client id, e.g. qi-oidc-callback-desktop for client id
                    // desktop.
                    string pipeName = $"qi-oidc-callback-{clientId}";
                    await using var broker = new ProtocolCallbackBroker(pipeName);
                    // Relative resolution: a base ending in /auth/ gives
                    // .../auth/desktop/callback, while a base ending in /auth replaces that last
                    // segment.
                    Uri redirectUri = new(issuerBaseUri, "desktop/callback");
                    (Uri authorizeUrl, string codeVerifier, string state) = BuildAuthorizeUrl(issuerBaseUri, clientId, redirectUri);

                    // The same timeout applies here and again to the loopback wait after a
                    // fallback, so a failed protocol attempt can make the whole sign-in take up to
                    // about twice the timeout.
                    Uri? callbackUri = await TryWaitForProtocolCallbackAsync(
                        broker,
                        timeout,
                        openBrowser: () => OpenSystemBrowser(authorizeUrl, logger),
                        logger,
                        ct);

                    if (callbackUri is null)
                    {
                        // The loopback flow builds a new authorize URL with its own state and
                        // verifier; nothing from the protocol attempt is reused.
                        return await LoginWithLoopbackAsync(issuerBaseUri, clientId, loopbackPorts, timeout, logger, ct);
                    }
                    else
                    {
                        // Unlike the loopback path, a bad protocol callback is fatal: a missing
                        // code or a state mismatch throws instead of waiting for another callback.
                        string code = ParseQuery(callbackUri, "code");
                        if (string.IsNullOrWhiteSpace(code))
                        {
                            throw new InvalidOperationException("Missing code in protocol callback.");
                        }
                        string returnedState = ParseQuery(callbackUri, "state");
                        if (!string.Equals(returnedState, state, StringComparison.Ordinal))
                        {
                            throw new InvalidOperationException("Invalid state in protocol callback.");
                        }
                        // The token request must repeat the redirectUri that was sent in the
                        // authorize request.
                        return await ExchangeCodeAsync(issuerBaseUri, clientId, redirectUri, code, codeVerifier, ct);
                    }
                }

                return await LoginWithLoopbackAsync(issuerBaseUri, clientId, loopbackPorts, timeout, logger, ct);
            }
            finally
            {
                _loginLock.Release();
            }
        }

        /// <summary>
        /// Waits for a protocol callback, treating a timeout as non-fatal: returns null so the caller
        /// can fall back to the loopback flow. Other cancellation still propagates to the user.
        /// </summary>
        internal static async Task<Uri?> TryWaitForProtocolCallbackAsync(
            ProtocolCallbackBroker broker,
            TimeSpan timeout,
            Action openBrowser,
            ILogger logger,
            CancellationToken ct)
        {
            try
            {
                return await WaitForProtocolCallbackAsync(broker, timeout, openBrowser, ct);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                logger.LogWarning("Protocol sign-in callback did not arrive within the timeout; falling back to loopback.");
                return null;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                logger.LogError(ex, "Protocol callback failed, falling back to loopback.");
                return null;
            }
        }

        internal static async Task<Uri> WaitForProtocolCallbackAsync(
            ProtocolCallbackBroker broker,
            TimeSpan timeout,
            Action openBrowser,
            CancellationToken ct)
        {
            // Listening starts before the browser opens so a fast callback can't arrive with no
            // one waiting for it.
            broker.StartListening();
            openBrowser();
            return await broker.WaitForCallbackAsync(timeout, ct);
        }

        private static async Task<OidcTokenResponse> LoginWithLoopbackAsync(
            Uri issuerBaseUri,
            string clientId,
            int[] loopbackPorts,
            TimeSpan timeout,
            ILogger logger,
            CancellationToken ct)
        {
            // The port is bound first because the authorize URL embeds that port's redirect
            // address.
            var pending = LoopbackListener.Start(loopbackPorts);
            var (authorizeUrl, codeVerifier, state) = BuildAuthorizeUrl(issuerBaseUri, clientId, pending.RedirectUri);

            OpenSystemBrowser(authorizeUrl, logger);

            // This overload checks state, so a callback with another state gets an error page and
            // is ignored.
            var result = await LoopbackListener.WaitForCodeAsync(pending.Listener, pending.RedirectUri, state, timeout, ct).ConfigureAwait(false);
            return await ExchangeCodeAsync(issuerBaseUri, clientId, pending.RedirectUri, result.Code, codeVerifier, ct);
        }

        /// <summary>
        /// On failure the URL is copied to the clipboard and a warning shown instead of throwing,
        /// so the sign-in keeps waiting for the user to open the address by hand.
        /// </summary>
        private static void OpenSystemBrowser(Uri uri, ILogger logger)
        {
            ArgumentNullException.ThrowIfNull(uri);
            var uriString = uri.AbsoluteUri;

            bool usedFallback = false;
            try
            {
                ZalnoRia.Core.UrlOpeningExtensions.OpenUrl(uri);
                return; // success
            }
            catch (Win32Exception win32ex) when (win32ex.NativeErrorCode == 1155) // ERROR_NO_ASSOCIATION
            {
                // The flag only picks the warning text: the no-association case gets its own
                // message.
                usedFallback = true;
                logger.LogWarning(win32ex, "No default browser or no association for HTTPS.");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to open system browser. Will try with explorer.exe fallback...");
            }

            ShowOpenBrowserFailure(uriString, usedFallback);
        }

        /// <summary>
        /// Puts the sign-in address on the clipboard and tells the user to open it by hand.
        /// </summary>
        private static void ShowOpenBrowserFailure(string uriString, bool usedFallback)
        {
            Clipboard.SetText(uriString);

            var message = usedFallback
                ? Loc.Get("QIAppWeb.LoginBrowserFailedNoDefaultMessage")
                : Loc.Get("QIAppWeb.LoginBrowserFailedMessage");
            message.ShowWarningBox(Loc.Get("QIAppWeb.LoginBrowserFailedTitle"));
        }

        /// <summary>
        /// Fresh randomness on every call: 64 bytes give an 86-character verifier and 32 bytes a
        /// 43-character state once padding is dropped. The challenge is the SHA-256 of the
        /// verifier, sent with method S256.
        /// </summary>
        private static (Uri AuthorizeUrl, string CodeVerifier, string State) BuildAuthorizeUrl(Uri issuerBaseUri, string clientId, Uri redirectUri)
        {
            var verifier = CreateCodeVerifier();
            var challenge = CreateCodeChallenge(verifier);

            var state = CreateRandomBase64Url(32);

            // The leading slash makes the path absolute, so it replaces any path in issuerBaseUri:
            // a base ending in /auth/ still yields /connect/authorize at the host root.
            var authorize = new Uri(issuerBaseUri, "/connect/authorize");
            var scopes = "openid profile email offline_access";

            // Every value is escaped, so the scope list is sent as
            // openid%20profile%20email%20offline_access.
            var url =
                $"{authorize}?client_id={Uri.EscapeDataString(clientId)}&response_type=code" +
                $"&redirect_uri={Uri.EscapeDataString(redirectUri.ToString())}&scope={Uri.EscapeDataString(scopes)}&state={Uri.EscapeDataString(state)}&code_challenge={Uri.EscapeDataString(challenge)}&code_challenge_method=S256";

            return (new Uri(url), verifier, state);
        }

        /// <summary>
        /// Returns the first value whose key matches ignoring case, or an empty string when absent;
        /// a part with no = is skipped. Only percent escapes are undone, so a + stays a +.
        /// </summary>
        private static string ParseQuery(Uri uri, string key)
        {
            var q = uri.Query.TrimStart('?');
            foreach (var part in q.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = part.Split('=', 2);
                if (kv.Length == 2 && string.Equals(Uri.UnescapeDataString(kv[0]), key, StringComparison.OrdinalIgnoreCase))
                {
                    return Uri.UnescapeDataString(kv[1]);
                }
            }
            return string.Empty;
        }

        private static string CreateCodeVerifier()
        {
            return CreateRandomBase64Url(64);
        }

        private static string CreateCodeChallenge(string verifier)
        {
            // ASCII is enough because the verifier contains only base64url characters.
            var bytes = Encoding.ASCII.GetBytes(verifier);
            var hash = SHA256.HashData(bytes);
            return Base64UrlEncode(hash);
        }

        private static string CreateRandomBase64Url(int bytesLength)
        {
            var bytes = new byte[bytesLength];
            RandomNumberGenerator.Fill(bytes);
            return Base64UrlEncode(bytes);
        }

        private static string Base64UrlEncode(byte[] bytes)
        {
            // URL-safe base64 without padding: + becomes -, / becomes _, and trailing = signs are
            // removed.
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Posts the code and verifier to /connect/token at the host root and maps the JSON reply.
        /// A non-success status throws with the response body in the message; access_token must be
        /// present and non-blank, while the other fields are optional, with ExpiresIn 0 when
        /// absent.
        /// </summary>
        private static async Task<OidcTokenResponse> ExchangeCodeAsync(
            Uri issuerBaseUri, string clientId, Uri redirectUri, string code, string codeVerifier, CancellationToken ct)
        {
            using var http = new HttpClient();
            var tokenEndpoint = new Uri(issuerBaseUri, "/connect/token");

            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["client_id"] = clientId,
                ["code"] = code,
                ["redirect_uri"] = redirectUri.ToString(),
                ["code_verifier"] = codeVerifier
            });

            using var resp = await http.PostAsync(tokenEndpoint, form, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"Token endpoint error ({(int)resp.StatusCode}): {body}");
            }

            using var doc = JsonDocument.Parse(body);
            var access = doc.RootElement.GetProperty("access_token").GetString();
            if (string.IsNullOrWhiteSpace(access))
            {
                throw new InvalidOperationException("Missing access_token in token response.");
            }

            return new OidcTokenResponse
            {
                AccessToken = access!,
                RefreshToken = doc.RootElement.TryGetProperty("refresh_token", out var rt) ? rt.GetString() : null,
                IdToken = doc.RootElement.TryGetProperty("id_token", out var it) ? it.GetString() : null,
                ExpiresIn = doc.RootElement.TryGetProperty("expires_in", out var ei) ? ei.GetInt32() : 0,
                TokenType = doc.RootElement.TryGetProperty("token_type", out var tt) ? tt.GetString() : null,
                Scope = doc.RootElement.TryGetProperty("scope", out var sc) ? sc.GetString() : null
            };
        }
    }
}
