/*
 * Declares the HTTP operations that ApiClient exposes to callers, each taking an AuthRequirement
 * to choose credentials. Typed methods return a deserialized body, while the response-returning
 * methods hand back the raw HttpResponseMessage for the caller to check and dispose.
 */
using ZalnoRia.Core.Common.Http;
using FENDANIA.Models.Shared;

namespace FENDANIA.App.Web.Clients
{
	public interface IApiClient
	{
		Task<T> GetAsync<T>(string url, AuthRequirement authRequirement, CancellationToken ct);
		Task<HttpResponseMessage> GetResponseAsync(string url, AuthRequirement authRequirement, CancellationToken ct);
		Task<HttpResponseMessage> GetResponseAsync(
			string url,
			AuthRequirement authRequirement,
			DownloadRangeRequest? rangeRequest,
			CancellationToken ct);
		Task<Stream> GetStreamAsync(string url, AuthRequirement authRequirement, CancellationToken ct);
		Task<T> PostAsync<T, TValue>(string url, TValue value, AuthRequirement authRequirement, CancellationToken ct);
		Task<T> PostSensitiveAsync<T, TValue>(string url, TValue value, AuthRequirement authRequirement, CancellationToken ct);
		Task<T> PostQuietSensitiveAsync<T, TValue>(string url, TValue value, AuthRequirement authRequirement, CancellationToken ct);
		/// <summary>
		/// With ensureSuccess false, an error response is returned instead of throwing.
		/// </summary>
		Task<HttpResponseMessage> PostAsync<TValue>(string urlToCall, TValue value, AuthRequirement authRequirement, CancellationToken ct, bool ensureSuccess = true);
		Task<T> PostNoContentAsync<T>(string url, AuthRequirement authRequirement, CancellationToken ct);
	}
}
