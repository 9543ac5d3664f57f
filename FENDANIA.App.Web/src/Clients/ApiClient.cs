/*
 * Sends JSON, stream and ranged download requests to the service API, attaching no credentials, a
 * bearer access token or an API key header depending on the call, and also supplies user access
 * tokens to other code. Every public call builds its request in CreateRequestAsync, sends it in
 * SendFallbackAuthAsync, and runs that work inside ExecuteHttpCall together with the caller's auth
 * requirement. Typed calls then decode the body with DeserializeResult or
 * DeserializeSensitiveResult and dispose the response in a finally block. Tokens are shared
 * through IAuthTokenStore: a stored token is reused while it is valid, refreshed when a refresh
 * token exists, and otherwise obtained through an interactive desktop login.
 */
using ZalnoRia.Core.Common.Http;
using ZalnoRia.Core.Common.Json;
using System.IO.Compression;
using System.Text;
using FENDANIA.App.Web.Security;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace FENDANIA.App.Web.Clients
{
	/// <summary>
	/// Chooses which credentials CreateRequestAsync attaches to a request.
	/// </summary>
	public enum AuthRequirement
	{
		/// <summary>
		/// No Authorization header and no API key header are added.
		/// </summary>
		Anonymous,
		/// <summary>
		/// Uses a stored or refreshed bearer token when one is available and otherwise the API key
		/// header; a 401 on the bearer attempt is retried once with the API key.
		/// </summary>
		ApiKey,
		/// <summary>
		/// Always sends a bearer token, and starts an interactive login when no stored token can be
		/// used or refreshed.
		/// </summary>
		UserToken,
		/// <summary>
		/// Sends only the API key header and never reads the stored tokens.
		/// </summary>
		ApiKeyOnly
	}

	public sealed partial class ApiClient : IApiClient, IUserTokenProvider
	{
		/// <summary>
		/// Header that carries _apiKey whenever a request goes out with API key authentication.
		/// </summary>
		private const string ApiKeyHeaderName = "X-Api-Key";
		private readonly HttpClient _httpClient;
		/// <summary>
		/// Used only for refresh-token posts to the authority's token endpoint; all API calls go
		/// through _httpClient.
		/// </summary>
		private readonly HttpClient _tokenHttpClient;
		private readonly string _apiKey;
		private readonly string _clientId;
		private readonly string _scope;
		private readonly IAuthTokenStore _tokenStore;
		private readonly IApiEndpointProvider _endpointProvider;
		private readonly ILogger _logger;
		/// <summary>
		/// Ten local ports handed to OidcDesktopLogin.LoginAsync for the interactive login.
		/// </summary>
		private readonly int[] LoopbackPorts = { 7890, 7891, 7892, 7893, 7894, 7895, 7896, 7897, 7898, 7899 };

		public ApiClient(
			HttpClient httpClient,
			HttpClient tokenHttpClient,
			string apiKey,
			string clientId,
			string scope,
			IAuthTokenStore tokenStore,
			IApiEndpointProvider endpointProvider,
			ILoggerFactory loggerFactory)
		{
			_httpClient = httpClient;
			_tokenHttpClient = tokenHttpClient;
			_apiKey = apiKey;
			_clientId = clientId;
			_scope = scope;
			_tokenStore = tokenStore;
			_endpointProvider = endpointProvider;
			_logger = loggerFactory.CreateLogger<ApiClient>();
		}

		/// <summary>
		/// Returns once the headers arrive, so the body is read from the network as the caller
		/// reads the stream; a non-success status throws after its body is logged.
		/// </summary>
		public async Task<Stream> GetStreamAsync(string url, AuthRequirement authRequirement, CancellationToken ct)
		{
			return await ExecuteHttpCall(async token =>
			{
				var response = await SendFallbackAuthAsync(HttpMethod.Get, url, null, authRequirement, token, completionOption: HttpCompletionOption.ResponseHeadersRead);
				await EnsureSuccessStatusCode(response);
				return await response.Content.ReadAsStreamAsync(token);
			}, authRequirement, ct);
		}

		public async Task<HttpResponseMessage> GetResponseAsync(string url, AuthRequirement authRequirement, CancellationToken ct)
		{
			return await GetResponseAsync(url, authRequirement, rangeRequest: null, ct);
		}

		/// <summary>
		/// Returns the raw response without checking its status, so the caller must inspect the
		/// status itself (for example a partial-content answer to a range request) and must dispose
		/// the response.
		/// </summary>
		public async Task<HttpResponseMessage> GetResponseAsync(
			string url,
			AuthRequirement authRequirement,
			FENDANIA.Models.Shared.DownloadRangeRequest? rangeRequest,
			CancellationToken ct)
		{
			return await ExecuteHttpCall(async token =>
			{
				var response = await SendFallbackAuthAsync(
					HttpMethod.Get,
					url,
					null,
					authRequirement,
					token,
					rangeRequest,
					HttpCompletionOption.ResponseHeadersRead);
				return response;
			}, authRequirement, ct);
		}

		/// <summary>
		/// The status is checked inside DeserializeResult, so a failed call throws there and the
		/// finally block still disposes the response.
		/// </summary>
		public async Task<T> GetAsync<T>(string url, AuthRequirement authRequirement, CancellationToken ct)
		{
			var response = await GetResponseAsync(url, authRequirement, ct);
			try
			{
				return await DeserializeResult<T>(response, ct);
			}
			finally
			{
				response?.Dispose();
			}
		}

		public async Task<T> PostAsync<T, TValue>(string url, TValue value, AuthRequirement authRequirement, CancellationToken ct)
		{
			var response = await PostAsync(url, value, authRequirement, ct, ensureSuccess: true);
			try
			{
				return await DeserializeResult<T>(response, ct);
			}
			finally
			{
				response?.Dispose();
			}
		}

		/// <summary>
		/// Skips the shared status check, which would log the response body, and lets
		/// DeserializeSensitiveResult report a failure without the body.
		/// </summary>
		public async Task<T> PostSensitiveAsync<T, TValue>(string url, TValue value, AuthRequirement authRequirement, CancellationToken ct)
		{
			var response = await PostAsync(url, value, authRequirement, ct, ensureSuccess: false);
			try
			{
				return await DeserializeSensitiveResult<T>(response, true, ct);
			}
			finally
			{
				response?.Dispose();
			}
		}

		/// <summary>
		/// Same as PostSensitiveAsync, except that nothing is logged on failure; errors still
		/// throw.
		/// </summary>
		public async Task<T> PostQuietSensitiveAsync<T, TValue>(string url, TValue value, AuthRequirement authRequirement, CancellationToken ct)
		{
			var response = await PostAsync(url, value, authRequirement, ct, ensureSuccess: false);
			try
			{
				return await DeserializeSensitiveResult<T>(response, false, ct);
			}
			finally
			{
				response?.Dispose();
			}
		}
		public async Task<T> PostNoContentAsync<T>(string url, AuthRequirement authRequirement, CancellationToken ct)
		{
			// A null value makes PostAsync send a POST with no request content.
			var response = await PostAsync<object>(url, null, authRequirement, ct, ensureSuccess: true);
			try
			{
				return await DeserializeResult<T>(response, ct);
			}
			finally
			{
				response?.Dispose();
			}
		}

		/// <summary>
		/// With ensureSuccess false, error responses come back to the caller unchanged instead of
		/// throwing.
		/// </summary>
		public async Task<HttpResponseMessage> PostAsync<TValue>(string urlToCall, TValue value, AuthRequirement authRequirement, CancellationToken ct, bool ensureSuccess = true)
		{
			return await ExecuteHttpCall<HttpResponseMessage>(async token =>
			{
				var valueJson = default(string);
				if (value is not null)
				{
					valueJson = JsonSerializer.Serialize(value, JsonHelper.DefaultJsonSerializer);
				}

				var response = await SendFallbackAuthAsync(HttpMethod.Post, urlToCall, valueJson, authRequirement, token);
				if (ensureSuccess)
				{
					await EnsureSuccessStatusCode(response);
				}
				return response;

			}, authRequirement, ct);
		}

		private async Task<HttpResponseMessage> SendFallbackAuthAsync(
			HttpMethod method,
			string urlToCall,
			string? json,
			AuthRequirement authRequirement,
			CancellationToken token,
			FENDANIA.Models.Shared.DownloadRangeRequest? rangeRequest = null,
			HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead)
		{
			// forceApiKey false lets an ApiKey call try a bearer token first.
			var request = await CreateRequestAsync(method, urlToCall, authRequirement, forceApiKey: false, token);
			ApplyRangeRequest(request, rangeRequest);
			if (json is not null)
			{
				request.Content = new StringContent(json, Encoding.UTF8, "application/json");
			}
			var response = await _httpClient.SendAsync(request, completionOption, token);

			// The retry only happens when an ApiKey call actually went out with a bearer token; a
			// 401 on the API key header, or for any other requirement, is returned unchanged.
			if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized &&
				authRequirement == AuthRequirement.ApiKey &&
				request.Headers.Authorization is not null)
			{
				// A fresh request is built because an HttpRequestMessage cannot be sent a second
				// time.
				response.Dispose();
				request.Dispose();

				request = await CreateRequestAsync(method, urlToCall, authRequirement, forceApiKey: true, token);
				ApplyRangeRequest(request, rangeRequest);
				if (json is not null)
				{
					request.Content = new StringContent(json, Encoding.UTF8, "application/json");
				}
				response = await _httpClient.SendAsync(request, completionOption, token);
				// Clears the stored tokens after the API key retry, whatever status that retry
				// got, so later calls stop offering the rejected bearer token.
				await _tokenStore.ClearAsync(token);
			}
			return response;
		}

		private static void ApplyRangeRequest(
			HttpRequestMessage request,
			FENDANIA.Models.Shared.DownloadRangeRequest? rangeRequest)
		{
			FENDANIA.Models.Shared.ByteRangeSemantics.Apply(request, rangeRequest);
		}

		private async Task<HttpRequestMessage> CreateRequestAsync(
			HttpMethod method,
			string url,
			AuthRequirement authRequirement,
			bool forceApiKey,
			CancellationToken ct)
		{
			var request = new HttpRequestMessage(method, BuildRequestUri(url));

			if (authRequirement == AuthRequirement.UserToken)
			{
				var accessToken = await GetValidAccessTokenCoreAsync(ct);
				request.Headers.Authorization =
					new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
			}
			else if (authRequirement == AuthRequirement.ApiKey || authRequirement == AuthRequirement.ApiKeyOnly)
			{
				// Both API key modes throw before anything is sent when no key is configured, even
				// if a bearer token could have been used.
				if (string.IsNullOrWhiteSpace(_apiKey))
				{
					throw new InvalidOperationException("API key is not configured.");
				}

				if (authRequirement == AuthRequirement.ApiKey && !forceApiKey)
				{
					try
					{
						// When a token is found, the request returns at once with only the bearer
						// header and no API key header.
						var accessToken = await TryGetValidAccessTokenCoreAsync(ct);
						if (accessToken is not null)
						{
							request.Headers.Authorization =
								new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
							return request;
						}
					}
					catch (HttpRequestException ex) when (ex.StatusCode == null && !ct.IsCancellationRequested)
					{
						// A transport failure during the optional refresh falls back to the API key.
						// Log only the failure type; never log token material.
						_logger.LogWarning(
							"Optional token refresh failed in transport; attempting the request with the API key. Failure type: {FailureType}",
							ex.GetBaseException().GetType().Name);
					}
					catch (InvalidOperationException ex) when (!ct.IsCancellationRequested)
					{
						// A rejected refresh falls back to the API key.
						// Log only the failure type; never log token material.
						_logger.LogWarning(
							"Optional token refresh was rejected; attempting the request with the API key. Failure type: {FailureType}",
							ex.GetType().Name);
					}
				}
				// Reached for ApiKeyOnly, for ApiKey with forceApiKey, and for ApiKey when no
				// token was available or the optional refresh failed in transport or was rejected;
				// cancellation and other failures propagate.
				request.Headers.TryAddWithoutValidation(ApiKeyHeaderName, _apiKey);
			}

			return request;
		}

		private Uri BuildRequestUri(string relativeOrAbsolute)
		{
			// An absolute URL, such as a full download link, is used unchanged.
			if (Uri.TryCreate(relativeOrAbsolute, UriKind.Absolute, out var absolute))
			{
				return absolute;
			}

			var baseUri = _endpointProvider.GetBaseAddress();

			// Leading slashes are trimmed so that the path resolves under the base path instead of
			// replacing it: ".../api/" with "/v1/apps" gives ".../api/v1/apps". Under standard Uri
			// rules the base needs a trailing slash, or its last segment is dropped.
			return new Uri(baseUri, relativeOrAbsolute.TrimStart('/'));
		}

		private async Task<string?> TryGetValidAccessTokenCoreAsync(CancellationToken ct)
		{
			var stored = await _tokenStore.LoadAsync(ct);

			// A token counts as valid only with more than two minutes left; one that expires in 90
			// seconds is refreshed instead.
			if (stored is not null && stored.ExpiresAtUtc > DateTimeOffset.UtcNow.AddMinutes(2))
			{
				return stored.AccessToken;
			}

			// A rejected refresh clears the store and throws from RefreshAsync instead of
			// returning null.
			if (!string.IsNullOrEmpty(stored?.RefreshToken))
			{
				var refreshed = await RefreshAsync(stored.RefreshToken!, ct);
				await _tokenStore.SaveAsync(refreshed, ct);
				return refreshed.AccessToken;
			}

			// Null means there is neither a usable access token nor a refresh token, which
			// includes an empty store.
			return null;
		}

		private async Task<string> GetValidAccessTokenCoreAsync(CancellationToken ct)
		{
			var accessToken = await TryGetValidAccessTokenCoreAsync(ct);
			if (accessToken is not null)
			{
				return accessToken;
			}

			// Reached only when no token is valid or refreshable; the login times out after one
			// minute.
			var login = await OidcDesktopLogin.LoginAsync(
				issuerBaseUri: _endpointProvider.GetAuthorityAddress(),
				clientId: _clientId,
				loopbackPorts: LoopbackPorts,
				ct: ct,
				timeout: TimeSpan.FromMinutes(1),
				logger: _logger);

			// The 30-second floor keeps a zero lifetime from producing an entry that is already
			// expired. Because that is under the two-minute margin, such an entry is still treated
			// as expired on the next call.
			var newTokens = new StoredTokens
			{
				AccessToken = login.AccessToken,
				RefreshToken = login.RefreshToken,
				ExpiresAtUtc = DateTimeOffset.UtcNow.AddSeconds(Math.Max(30, login.ExpiresIn))
			};

			await _tokenStore.SaveAsync(newTokens, ct);
			FENDANIA.App.Web.Security.ResourceReader.WindowFocusHelper.BringMainWindowToFrontIfVisible();
			return newTokens.AccessToken;
		}

		private async Task<StoredTokens> RefreshAsync(string refreshToken, CancellationToken ct)
		{
			// The leading slash makes "/connect/token" replace any path in the authority address.
			var tokenEndpoint = new Uri(_endpointProvider.GetAuthorityAddress(), "/connect/token");

			using var content = new FormUrlEncodedContent(new[]
			{
				new KeyValuePair<string, string>("grant_type", "refresh_token"),
				new KeyValuePair<string, string>("client_id", _clientId),
				new KeyValuePair<string, string>("refresh_token", refreshToken),
			});

			using var resp = await _tokenHttpClient.PostAsync(tokenEndpoint, content, ct);
			var json = await resp.Content.ReadAsStringAsync(ct);
			if (!resp.IsSuccessStatusCode)
			{
				// Clear stored tokens so the next call triggers a fresh interactive
				// login instead of retrying the same stale refresh token.
				await _tokenStore.ClearAsync(ct);
				// This InvalidOperationException is what CreateRequestAsync catches so that ApiKey
				// calls fall back to the API key.
				throw new InvalidOperationException($"Refresh token failed ({(int)resp.StatusCode}): {json}");
			}

			using var doc = JsonDocument.Parse(json);
			// GetProperty throws KeyNotFoundException when access_token is absent, and the
			// fallback in CreateRequestAsync does not catch that exception.
			var access = doc.RootElement.GetProperty("access_token").GetString();
			if (string.IsNullOrWhiteSpace(access))
				throw new InvalidOperationException("Missing access_token in refresh response.");

			// When the server issues no new refresh token, the old one is kept.
			var newRefresh = doc.RootElement.TryGetProperty("refresh_token", out var rt)
			? rt.GetString()
			: null;

			// A missing expires_in becomes 0, which the floor below turns into 30 seconds.
			var expiresIn = doc.RootElement.TryGetProperty("expires_in", out var ex)
			? ex.GetInt32()
			: 0;

			return new StoredTokens
			{
				AccessToken = access!,

				RefreshToken = string.IsNullOrWhiteSpace(newRefresh)
				? refreshToken
				: newRefresh,

				ExpiresAtUtc = DateTimeOffset.UtcNow.AddSeconds(
				Math.Max(30, expiresIn))
			};
		}

		/// <summary>
		/// Logs the status, reason and body of a failed response, then throws HttpRequestException;
		/// a failure while reading the body is logged instead and does not replace that exception.
		/// </summary>
		private async Task EnsureSuccessStatusCode(HttpResponseMessage response)
		{
			if (!response.IsSuccessStatusCode)
			{
				try
				{
					var body = await response.Content.ReadAsStringAsync();
					_logger.LogError(
						"API call failed with status {StatusCode} ({ReasonPhrase}). Response body: {Body}",
						(int)response.StatusCode,
						response.ReasonPhrase,
						body);
				}
				catch (Exception ex)
				{
					_logger.LogError(
						ex,
						"API call failed with status {StatusCode} ({ReasonPhrase}). Additionally, an error occurred while reading the response body.",
						(int)response.StatusCode, response.ReasonPhrase);
				}
			}

			response.EnsureSuccessStatusCode();
		}

		/// <summary>
		/// A 204 response or a blank body yields default(T), which is null for reference types and
		/// zero for numbers. A deserialization error logs the full body and is rethrown.
		/// </summary>
		private async Task<T> DeserializeResult<T>(HttpResponseMessage response, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
			await EnsureSuccessStatusCode(response);

			if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
				return default!;

			var content = await response.Content.ReadAsStringAsync(ct);

			if (string.IsNullOrWhiteSpace(content))
				return default!;

			try
			{
				return JsonSerializer.Deserialize<T>(content, JsonHelper.DefaultJsonSerializer)!;
			}
			catch (Exception E)
			{
				_logger.LogError(E, "Exception deserializing:{NewLine}{Content}", Environment.NewLine, content);
				throw;
			}
		}

		/// <summary>
		/// Never logs the body; logFailures only switches the status and type messages on or off.
		/// </summary>
		private async Task<T> DeserializeSensitiveResult<T>(
			HttpResponseMessage response,
			bool logFailures,
			CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
			if (!response.IsSuccessStatusCode)
			{
				if (logFailures)
				{
					_logger.LogError(
						"Sensitive API call failed with status {StatusCode} ({ReasonPhrase}); response body omitted.",
						(int)response.StatusCode,
						response.ReasonPhrase);
				}

				// Throws HttpRequestException for the failed status.
				response.EnsureSuccessStatusCode();
			}

			if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
				return default!;

			var content = await response.Content.ReadAsStringAsync(ct);
			if (string.IsNullOrWhiteSpace(content))
				return default!;

			try
			{
				return JsonSerializer.Deserialize<T>(content, JsonHelper.DefaultJsonSerializer)!;
			}
			catch (JsonException)
			{
				if (logFailures)
				{
					_logger.LogError(
						"Sensitive API response could not be deserialized as {ResponseType}; response body omitted.",
						typeof(T).FullName);
				}

				// Only a JsonException is replaced here, and the new exception has no inner
				// exception, so the JSON error details are not passed on. Other exceptions
				// propagate as they are.
				throw new InvalidDataException("The sensitive API response was invalid.");
			}
		}

		/// <summary>
		/// Follows the same path as UserToken requests, so calling it can start an interactive
		/// login.
		/// </summary>
		public Task<string> GetValidAccessTokenAsync(CancellationToken ct) =>
			GetValidAccessTokenCoreAsync(ct);

		public Task LogoutAsync(CancellationToken ct)
		{
			return Task.CompletedTask;
		}
	}
}
