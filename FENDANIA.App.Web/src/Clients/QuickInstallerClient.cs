/*
 * Maps each call of the interface onto one route constant and one IApiClient method, choosing the
 * authentication per call. Settings and feedback go with the API key, diagnostics and analytics
 * through PostQuietSensitiveAsync under the API key, and the heartbeat anonymously. Callers pass
 * their own cancellation token everywhere except the heartbeat. The route constants are public so
 * other clients can reuse them.
 */
using FENDANIA.App.Web.Clients;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1.Analytics;
using FENDANIA.Models.Shared.V1.Diagnostics;

namespace FENDANIA.App.Web
{
	/// <summary>
	/// The client settings, heartbeat, feedback, diagnostics and analytics calls of the
	/// QuickInstaller web service, over the authenticated <see cref="IApiClient"/>.
	/// </summary>
	public sealed class QuickInstallerClient(IApiClient apiClient) : IQuickInstallerClient
	{
		/// <summary>
		/// Relative routes without a leading slash, resolved against the base address of whoever
		/// sends them.
		/// </summary>
		public const string ClientSettingsRoute = "api/v1/client/settings";
		/// <summary>
		/// AppSubmissionClient sends this same route on its own HttpClient with the user's bearer
		/// token, so a change here changes both heartbeats.
		/// </summary>
		public const string HeartBeatRoute = "api/v1/heartbeat";
		public const string DiagnosticReportsRoute = "api/v1/diagnostics/reports";
		public const string DiagnosticReportDeleteRoute = "api/v1/diagnostics/reports/delete";
		public const string ActiveInstallationsRoute = "api/v1/analytics/active-installations";
		public const string ActiveInstallationsDeleteRoute = "api/v1/analytics/active-installations/delete";
		public const string FeedbackRoute = "api/v1/feedback";

		public Task<SWClientSettingsResponse> GetClientSettings(CancellationToken ct) =>
			apiClient.GetAsync<SWClientSettingsResponse>(ClientSettingsRoute, AuthRequirement.ApiKey, ct);

		/// <summary>
		/// Sent anonymously with CancellationToken.None, so no caller can cancel a heartbeat.
		/// </summary>
		public Task<bool> GetHeartBeat() =>
			apiClient.GetAsync<bool>(HeartBeatRoute, AuthRequirement.Anonymous, CancellationToken.None);

		public Task<DiagnosticReportResponse> SubmitDiagnosticReportAsync(DiagnosticReportSubmissionRequest submission, CancellationToken ct) =>
			apiClient.PostQuietSensitiveAsync<DiagnosticReportResponse, DiagnosticReportSubmissionRequest>(DiagnosticReportsRoute, submission, AuthRequirement.ApiKey, ct);

		public Task<DiagnosticReportDeleteResponse> DeleteDiagnosticReportAsync(DiagnosticReportDeleteRequest request, CancellationToken ct) =>
			apiClient.PostQuietSensitiveAsync<DiagnosticReportDeleteResponse, DiagnosticReportDeleteRequest>(DiagnosticReportDeleteRoute, request, AuthRequirement.ApiKey, ct);

		public Task<ActiveInstallationActivityResponse> SubmitActiveInstallationActivityAsync(ActiveInstallationActivityRequest request, CancellationToken ct) =>
			apiClient.PostQuietSensitiveAsync<ActiveInstallationActivityResponse, ActiveInstallationActivityRequest>(ActiveInstallationsRoute, request, AuthRequirement.ApiKey, ct);

		public Task<ActiveInstallationDeleteResponse> DeleteActiveInstallationAnalyticsAsync(ActiveInstallationDeleteRequest request, CancellationToken ct) =>
			apiClient.PostQuietSensitiveAsync<ActiveInstallationDeleteResponse, ActiveInstallationDeleteRequest>(ActiveInstallationsDeleteRoute, request, AuthRequirement.ApiKey, ct);

		public async Task SubmitFeedbackAsync(QIUserFeedback feedback, CancellationToken ct)
		{
			// The response is only disposed, never read, so nothing from the service's answer
			// reaches the caller.
			using var response = await apiClient.PostAsync(FeedbackRoute, feedback, AuthRequirement.ApiKey, ct);
		}
	}
}
