using System.Net.Http.Headers;
using System.Net.Http.Json;
using ZalnoRia.Core.Common.Json;
using FENDANIA.Models.Shared.Models;
using Microsoft.Extensions.Logging;

namespace FENDANIA.App.Web
{
	/// <summary>
	/// The app-submission calls of the QuickInstaller web service, sent with the token of the
	/// signed-in user's login page result.
	/// </summary>
	public sealed class AppSubmissionClient : IDisposable
	{
		private readonly HttpClient _httpClient;
		private readonly ILogger _logger;

		public AppSubmissionClient(Uri serviceUrl, LoginValue login, ILogger logger)
		{
			_logger = logger;
			// The trailing slash keeps the routes below the service's own path.
			_httpClient = new HttpClient { BaseAddress = new Uri(serviceUrl.AbsoluteUri.TrimEnd('/') + "/") };
			_httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.Token);
		}

		/// <summary>
		/// False when the service does not accept the call, so the login cannot reach the api.
		/// </summary>
		public async Task<bool> GetHeartBeat()
		{
			using var response = await _httpClient.GetAsync(QuickInstallerClient.HeartBeatRoute);
			if (!response.IsSuccessStatusCode)
			{
				_logger.LogWarning("Heartbeat answered {StatusCode}.", (int)response.StatusCode);
				return false;
			}
			return await response.Content.ReadFromJsonAsync<bool>(JsonHelper.DefaultJsonSerializer);
		}

		public void Dispose() => _httpClient.Dispose();
	}
}
