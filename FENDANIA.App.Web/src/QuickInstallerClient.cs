/*
 * Holds the client id, scope and API key used for QuickInstaller API access, and declares the
 * client interface for settings, heartbeat, diagnostic reports, active-installation analytics and
 * feedback. Each submit operation pairs with a matching delete operation taking its own request
 * type.
 */
using FENDANIA.App.Web.Security;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1.Diagnostics;

namespace FENDANIA.App.Web
{
	/// <summary>
	/// Shared credentials and scope for QuickInstaller API access.
	/// </summary>
	public static class QuickInstallerClientCredentials
	{
		public const string ClientId = "qi-desktop";
		/// <summary>
		/// Under OpenID Connect, offline_access asks the server for a refresh token, which
		/// ApiClient then uses to renew access tokens.
		/// </summary>
		public const string Scope = "openid profile email offline_access";
		public const string ApiKey = "YOUR_API_KEY";
	}

	/// <summary>
	/// Interface for the QuickInstaller client, defining methods to interact with the Quick Installer service.
	/// </summary>
	public interface IQuickInstallerClient
	{
		Task<SWClientSettingsResponse> GetClientSettings(CancellationToken ct);
		Task<bool> GetHeartBeat();
		Task<DiagnosticReportResponse> SubmitDiagnosticReportAsync(
			DiagnosticReportSubmissionRequest submission,
			CancellationToken ct);
		Task<DiagnosticReportDeleteResponse> DeleteDiagnosticReportAsync(
			DiagnosticReportDeleteRequest request,
			CancellationToken ct);
		Task<FENDANIA.Models.Shared.V1.Analytics.ActiveInstallationActivityResponse>
			SubmitActiveInstallationActivityAsync(
				FENDANIA.Models.Shared.V1.Analytics.ActiveInstallationActivityRequest request,
				CancellationToken ct);
		Task<FENDANIA.Models.Shared.V1.Analytics.ActiveInstallationDeleteResponse>
			DeleteActiveInstallationAnalyticsAsync(
				FENDANIA.Models.Shared.V1.Analytics.ActiveInstallationDeleteRequest request,
				CancellationToken ct);
		Task SubmitFeedbackAsync(QIUserFeedback feedback, CancellationToken ct);
	}
}
