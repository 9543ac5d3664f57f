using System.Net;
using FENDANIA.Models.Shared.V1.ClientUpdates;
using FENDANIA.Models.Shared.V1.Updates;

namespace FENDANIA.App.Web
{
	/// <summary>The service did not answer within the client's timeout.</summary>
	public sealed class RequestTimeoutException(string message, Exception innerException) : TimeoutException(message, innerException);

	/// <summary>The service refuses this client version (HTTP 426) until it is upgraded.</summary>
	public sealed class ClientUpgradeRequiredException(ClientUpgradeRequiredResponse? response)
		: Exception("The QuickInstaller service requires a newer client.")
	{
		public ClientUpgradeRequiredResponse? Response { get; } = response;
	}

	/// <summary>An updates check as the transport gave it: the status and, on success, the answer.</summary>
	public sealed record SoftwareUpdateCheckTransportResult(HttpStatusCode StatusCode, UpdatesCheckResultResponse? Response);
}
