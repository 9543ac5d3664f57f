/*
 * Sends one update check for a list of apps and turns the server's reply into an
 * SWUpdateCheckResult. The request carries the OS version, the beta setting, the client's build
 * identity and a mask of the platforms this machine can run. When the server answers that the
 * client itself must be upgraded, the optional orchestrator is asked to require that upgrade, with
 * switches for relaunching, and the exception goes on to the caller.
 */
using ZalnoRia.Core.Windows.Configuration;
using Microsoft.Extensions.Logging;
using FENDANIA.App.Models;
using FENDANIA.App.Web;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1;
using FENDANIA.Models.Shared.V1.Updates;
using ZalnoRia.Core.Common.IO;
using ZalnoRia.Core.Windows;

namespace FENDANIA.App.UI.Services
{
    public class AppUpdatesService : IAppUpdatesService
    {

        private ILogger<AppUpdatesService> _logger;
        private readonly SettingsModel _settings;
        private readonly ISoftwareClient _softwareClient;
        private readonly IClientUpdateOrchestrationService? _clientUpdate;
        private readonly ArchitectureCapabilities _capabilities;

        public AppUpdatesService(
            SettingsModel settings,
            ISoftwareClient softwareClient,
            ILoggerFactory loggerFactory,
            IClientUpdateOrchestrationService? clientUpdate = null,
            ArchitectureCapabilities? capabilities = null)
        {
            _logger = loggerFactory.CreateLogger<AppUpdatesService>();
            _settings = settings;
            _softwareClient = softwareClient;
            _clientUpdate = clientUpdate;
            // With no injected capabilities, the current Windows architecture snapshot decides
            // which platforms are reported as runnable.
            _capabilities = capabilities ?? WindowsArchitectureCapabilities.Current.Snapshot;
        }

        public async Task<SWUpdateCheckResult> GetUpdatesAsync(List<AppSoftwareRequest> appRequests, bool isPortableApps, CancellationToken ct)
        {
            _logger.LogDebug(
                "Checking for updates for {AppCount} apps, portable={IsPortableApps}",
                appRequests.Count,
                isPortableApps);

            // The client sends its build channel and release channel as a
            // single declaration (ClientReleaseChannel), per the
            // BuildChannel-Deprecation Decision. The legacy int flags are
            // not consulted on the request; the server derives them from
            // the release-channel axis where needed.
            var payload = new UpdatesCheckRequest(
                Environment.OSVersion.Version.ToString(),
                _settings.IncludeBetas,
                isPortableApps,
                default,
                appRequests,
                AppVariables.AppVersion,
                // The prod updater binary is named qi-r2.exe at runtime, so
                // the runtime distinction between the prod and beta updaters
                // is not visible. Keep sending Production here until the
                // updater can reliably report its release channel.
                ClientReleaseChannel: FENDANIA.Models.Shared.V1.ClientUpdates.ClientReleaseChannel.Production,
                QuickInstallerEdition: ClientBuildIdentity.Edition,
                ClientRuntimeIdentifier: ClientBuildIdentity.RuntimeIdentifier,
                ClientCoordinatorContractVersion: ClientBuildIdentity.CoordinatorContractVersion,
                QuickInstallerDeploymentMode: ClientBuildIdentity.DeploymentMode,
                RunnablePlatforms: PackageArchitecturePolicy.ToRequestMask(_capabilities)
            );

            // Declared outside the try; the catch always rethrows, so past it response is always
            // assigned.
            UpdatesCheckResultResponse response;

            try
            {
                response = await _softwareClient.GetUpdatesAsync(payload, ct);
            }
            catch (ClientUpgradeRequiredException)
            {
                if (_clientUpdate != null)
                {

                    // Switches are only forwarded when the app was started with CHECKAPPUPDATES,
                    // and then only the four known keys, each prefixed with a slash. Started with
                    // CHECKAPPUPDATES, MINIMIZED and another key, this gives /CHECKAPPUPDATES and
                    // /MINIMIZED in dictionary order; without CHECKAPPUPDATES it is empty even if
                    // MINIMIZED was given.
                    var relaunchArguments = AppStartupInfo.ArgumentsDictionary.ContainsKey("CHECKAPPUPDATES") ?
                        AppStartupInfo.ArgumentsDictionary.Keys
                            .Where(key => key is "CHECKAPPUPDATES" or "INSTALLED" or "PORTABLE" or "MINIMIZED")
                            .Select(key => "/" + key)
                            .ToArray() :
                        Array.Empty<string>();

                    _clientUpdate.RequestRequired(relaunchArguments);
                }

                // Rethrowing keeps the original exception, so callers learn an upgrade is needed
                // whether or not an orchestrator exists.
                throw;
            }



            if (response == null)
            {
                throw new QIAppException("Failed to get updates.");
            }



            var matches = AppUpdateResponseMapper.MapAppUpdatesByUpdateKey(response.Matches);
            // A missing Submissions list becomes an empty dictionary, so the result never holds
            // null there.
            var submissions = response.Submissions?.MapAppSubmissionsByUpdateKey(response.OpenSubmissionUrlFormat)
                ?? new Dictionary<Guid, SWAppSubmission>();

            // If the server omits CheckedAppKeys, every requested AppKey counts as checked;
            // duplicate keys collapse in the set.
            return new SWUpdateCheckResult
            {
                CheckedAppKeys = (response.CheckedAppKeys ?? appRequests.Select(app => app.AppKey).ToList()).ToHashSet(),
                Matches = matches,
                Submissions = submissions,
            };
        }
    }
}
