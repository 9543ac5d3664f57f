using Microsoft.Extensions.Logging;

namespace FENDANIA.App.Web.Clients
{
	public sealed partial class ApiClient
	{
		/// <summary>
		/// Runs one call. A cancellation the caller did not ask for is the HttpClient's timeout and
		/// becomes a <see cref="RequestTimeoutException"/>.
		/// </summary>
		private async Task<T> ExecuteHttpCall<T>(Func<CancellationToken, Task<T>> call, AuthRequirement authRequirement, CancellationToken ct)
		{
			try
			{
				return await call(ct);
			}
			catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
			{
				_logger.LogWarning("A {AuthRequirement} call to the service timed out.", authRequirement);
				throw new RequestTimeoutException("The QuickInstaller service did not answer in time.", ex);
			}
		}
	}
}
