/*
 * Maps the catalog, download, update-check, hash-failure, installer-authorization and submission
 * calls onto route constants and IApiClient methods. Package routes are templates with one
 * placeholder that ForPackage fills with the package Guid. Most calls use the API key; the client
 * update check uses ApiKeyOnly and the submission redirect needs a signed-in user. The updates
 * check is split in two: GetUpdatesResultAsync gives back the status and body without throwing on
 * HTTP 426, and GetUpdatesAsync turns that 426 into a ClientUpgradeRequiredException.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using FENDANIA.App.Web.Clients;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1;
using FENDANIA.Models.Shared.V1.CatalogInstallerAuthorization;
using FENDANIA.Models.Shared.V1.ClientUpdates;
using FENDANIA.Models.Shared.V1.Updates;
using ZalnoRia.Core.Common.Http;
using ZalnoRia.Core.Common.Json;

namespace FENDANIA.App.Web
{
	/// <summary>
	/// The catalog, update and package calls of the QuickInstaller web service, over the
	/// authenticated <see cref="IApiClient"/>. The service answers the routes below.
	/// </summary>
	public sealed class SoftwareClient(IApiClient apiClient) : ISoftwareClient
	{
		public const string BrowseSearchRoute = "api/v1/browse/search";
		public const string BrowseImportCandidatesRoute = "api/v1/browse/import-candidates";
		/// <summary>The route the update coordinator's policy source asks too.</summary>
		public const string ClientUpdateCheckRoute = "api/v1/client-updates/check";
		/// <summary>
		/// The routes with a {0} placeholder must go through ForPackage before being sent.
		/// </summary>
		public const string PackageRoute = "api/v1/packages/{0}";
		public const string PackageContentRoute = "api/v1/packages/{0}/content";
		public const string PackageHashFailedRoute = "api/v1/packages/{0}/hash-failed";
		public const string PackageInstallerAuthorizationRoute = "api/v1/packages/{0}/installer-authorization";
		public const string SingleUpdateRoute = "api/v1/updates/single";
		public const string UpdatesCheckRoute = "api/v1/updates/check";
		public const string CatalogCacheRoute = "api/v1/catalog/cache";
		public const string SubmissionRedirectRoute = "api/v1/submissions/redirect";

		/// <summary>
		/// Formats with the invariant culture; a Guid goes in its default hyphenated form, so
		/// "api/v1/packages/{0}/content" becomes "api/v1/packages/" plus the 36-character Guid plus
		/// "/content".
		/// </summary>
		private static string ForPackage(string route, Guid packageUid) => string.Format(CultureInfo.InvariantCulture, route, packageUid);

		public Task<BrowseAppsResponse> SearchBrowseAppsAsync(BrowseAppsRequest request, CancellationToken ct) =>
			apiClient.PostAsync<BrowseAppsResponse, BrowseAppsRequest>(BrowseSearchRoute, request, AuthRequirement.ApiKey, ct);

		public Task<BrowseImportCandidatesResponse> GetBrowseImportCandidatesAsync(BrowseImportCandidatesRequest request, CancellationToken ct) =>
			apiClient.PostAsync<BrowseImportCandidatesResponse, BrowseImportCandidatesRequest>(BrowseImportCandidatesRoute, request, AuthRequirement.ApiKey, ct);

		/// <summary>
		/// Uses ApiKeyOnly where every other catalog and package call here uses ApiKey.
		/// </summary>
		public Task<ClientUpdatePolicyResponse> CheckClientUpdateAsync(ClientUpdateCheckRequest request, CancellationToken ct) =>
			apiClient.PostAsync<ClientUpdatePolicyResponse, ClientUpdateCheckRequest>(ClientUpdateCheckRoute, request, AuthRequirement.ApiKeyOnly, ct);

		public Task<Stream> GetDownloadStreamAsync(Guid packageUid, CancellationToken ct) =>
			apiClient.GetStreamAsync(ForPackage(PackageContentRoute, packageUid), AuthRequirement.ApiKey, ct);

		/// <summary>The service answers 206 with the asked range, or 200 with the whole package.</summary>
		public async Task<DownloadStreamResponse> GetDownloadResponseAsync(Guid packageUid, DownloadRangeRequest rangeRequest, CancellationToken ct) =>
			new(await apiClient.GetResponseAsync(ForPackage(PackageContentRoute, packageUid), AuthRequirement.ApiKey, rangeRequest, ct));

		public Task<SingleUpdateCheckResponse> GetSingleUpdateAsync(SingleUpdateCheckRequest request, CancellationToken ct) =>
			apiClient.PostAsync<SingleUpdateCheckResponse, SingleUpdateCheckRequest>(SingleUpdateRoute, request, AuthRequirement.ApiKey, ct);

		public Task<SWPackage> GetSoftwareDownloadAsync(Guid packageUid, CancellationToken ct) =>
			apiClient.GetAsync<SWPackage>(ForPackage(PackageRoute, packageUid), AuthRequirement.ApiKey, ct);

		/// <summary>Null (204) when the service's definitions are not newer than the given time.</summary>
		public Task<SWCacheContainer> GetSWCacheAsync(DateTimeOffset ifDefinitionUpdateTimeOlder, InstallPlatformType platforms, CancellationToken ct) =>
			apiClient.GetAsync<SWCacheContainer>(
				$"{CatalogCacheRoute}?ifDefinitionUpdateTimeOlder={Uri.EscapeDataString(ifDefinitionUpdateTimeOlder.ToString("O", CultureInfo.InvariantCulture))}&platforms={(short)platforms}",
				AuthRequirement.ApiKey,
				ct);

		/// <summary>Throws <see cref="ClientUpgradeRequiredException"/> when the service refuses this client version.</summary>
		public async Task<UpdatesCheckResultResponse> GetUpdatesAsync(UpdatesCheckRequest request, CancellationToken ct)
		{
			// Response is null here both after a 426 and after a success with an empty body.
			var result = await GetUpdatesResultAsync(request, ct);
			// Only 426 needs handling here; any other failure status already threw inside
			// GetUpdatesResultAsync.
			if (result.StatusCode == HttpStatusCode.UpgradeRequired)
			{
				// Passes null because GetUpdatesResultAsync does not read the body of a 426
				// answer.
				throw new ClientUpgradeRequiredException(null);
			}
			// On a success with an empty or whitespace body this returns null.
			return result.Response!;
		}

		public async Task<SoftwareUpdateCheckTransportResult> GetUpdatesResultAsync(UpdatesCheckRequest request, CancellationToken ct)
		{
			// ensureSuccess is false so a 426 reaches the check below instead of failing inside
			// PostAsync; the using disposes the response after the body has been read.
			using var response = await apiClient.PostAsync(UpdatesCheckRoute, request, AuthRequirement.ApiKey, ct, ensureSuccess: false);
			if (response.StatusCode == HttpStatusCode.UpgradeRequired)
			{
				// Returned before EnsureSuccessStatusCode, so a 426 becomes a result rather than
				// an HttpRequestException.
				return new(response.StatusCode, null);
			}
			// Every other non-success status throws HttpRequestException here.
			response.EnsureSuccessStatusCode();
			// Read as a string first so an empty body, as with a 204, gives a null Response
			// instead of a JSON parse error.
			var body = await response.Content.ReadAsStringAsync(ct);
			return new(response.StatusCode, string.IsNullOrWhiteSpace(body)
				? null
				: JsonSerializer.Deserialize<UpdatesCheckResultResponse>(body, JsonHelper.DefaultJsonSerializer));
		}

		public Task<AppRehashReponse> SendHashFailedAsync(Guid packageUid, CancellationToken ct) =>
			apiClient.PostNoContentAsync<AppRehashReponse>(ForPackage(PackageHashFailedRoute, packageUid), AuthRequirement.ApiKey, ct);

		/// <summary>
		/// The package Guid goes into the route and the request into the body.
		/// </summary>
		public Task<CatalogInstallerAuthorization> GetCatalogInstallerAuthorizationAsync(Guid packageUid, CatalogInstallerAuthorizationRequest request, CancellationToken ct) =>
			apiClient.PostSensitiveAsync<CatalogInstallerAuthorization, CatalogInstallerAuthorizationRequest>(
				ForPackage(PackageInstallerAuthorizationRoute, packageUid), request, AuthRequirement.ApiKey, ct);

		/// <summary>Needs a signed-in user; may start the desktop sign-in.</summary>
		public Task<SubmissionUrlResponse?> PostSubmitAppRedirectAsync(SubmitAppRequest request) =>
			apiClient.PostAsync<SubmissionUrlResponse?, SubmitAppRequest>(SubmissionRedirectRoute, request, AuthRequirement.UserToken, CancellationToken.None);
	}
}
