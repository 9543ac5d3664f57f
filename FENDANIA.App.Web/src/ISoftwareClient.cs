using ZalnoRia.Core.Common.Http;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1.CatalogInstallerAuthorization;
using FENDANIA.PrivilegedOperations;
using FENDANIA.Models.Shared.V1.ClientUpdates;
using FENDANIA.Models.Shared.V1.Updates;

namespace FENDANIA.App.Web
{
	public interface ISoftwareClient
	{
		Task<FENDANIA.Models.Shared.V1.BrowseAppsResponse> SearchBrowseAppsAsync(
			FENDANIA.Models.Shared.V1.BrowseAppsRequest request,
			CancellationToken ct);
		Task<FENDANIA.Models.Shared.V1.BrowseImportCandidatesResponse> GetBrowseImportCandidatesAsync(
			FENDANIA.Models.Shared.V1.BrowseImportCandidatesRequest request,
			CancellationToken ct);
		/// <summary>
		/// Asks whether the currently published QI desktop release is newer than this client.
		/// </summary>
		Task<ClientUpdatePolicyResponse> CheckClientUpdateAsync(
			ClientUpdateCheckRequest request,
			CancellationToken ct);
		/// <summary>
		/// The caller owns and disposes the returned stream.
		/// </summary>
		Task<Stream> GetDownloadStreamAsync(Guid packageUid, CancellationToken ct);
		/// <summary>
		/// Used for resumable downloads that ask for a byte range.
		/// </summary>
		Task<DownloadStreamResponse> GetDownloadResponseAsync(
			Guid packageUid,
			DownloadRangeRequest rangeRequest,
			CancellationToken ct);
		/// <summary>
		/// Checks one catalog item (app, lib, runtime) for an update.
		/// </summary>
		Task<SingleUpdateCheckResponse> GetSingleUpdateAsync(SingleUpdateCheckRequest request, CancellationToken ct);
		Task<SWPackage> GetSoftwareDownloadAsync(Guid packageUid, CancellationToken ct);
		/// <summary>
		/// Fetches the cache only when the server definitions are newer than the given time.
		/// </summary>
		Task<SWCacheContainer> GetSWCacheAsync(DateTimeOffset ifDefinitionUpdateTimeOlder, InstallPlatformType platforms, CancellationToken ct);
		/// <summary>
		/// Checks installed items for updates.
		/// </summary>
		Task<UpdatesCheckResultResponse> GetUpdatesAsync(UpdatesCheckRequest request, CancellationToken ct);
		/// <summary>
		/// Checks installed items for updates and returns the transport result.
		/// </summary>
		Task<SoftwareUpdateCheckTransportResult> GetUpdatesResultAsync(UpdatesCheckRequest request, CancellationToken ct);
		/// <summary>
		/// Reports a hash mismatch for a downloaded package.
		/// </summary>
		Task<FENDANIA.Models.Shared.V1.AppRehashReponse> SendHashFailedAsync(Guid packageUid, CancellationToken ct);
		/// <summary>
		/// Gets authorization to run a catalog installer for one package.
		/// </summary>
		Task<CatalogInstallerAuthorization> GetCatalogInstallerAuthorizationAsync(
			Guid packageUid,
			CatalogInstallerAuthorizationRequest request,
			CancellationToken ct);
		/// <summary>
		/// Submits an app and returns the destination URL to open.
		/// </summary>
		Task<SubmissionUrlResponse?> PostSubmitAppRedirectAsync(SubmitAppRequest request);
	}
}
