using Microsoft.Extensions.Logging;
using FENDANIA.App.Models;
using FENDANIA.App.UI.Diagnostics;
using FENDANIA.App.UI.Logging;
using FENDANIA.App.Web;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1;
using ZalnoRia.Core.Common.IO;
using ZalnoRia.Core.Windows;

namespace FENDANIA.App.UI.Services;

/// <summary>
/// The catalog every page shares: the service's client settings, the categories and licence
/// types, and the installers runnable on this machine. Each part is fetched once; a fetch that
/// fails or is cancelled is started again by the next caller that needs it.
/// </summary>
public class SWInstallsCacheService
{
    private readonly object _sync = new();
    private readonly SettingsModel _settings;
    private readonly ISoftwareClient _softwareClient;
    private readonly IQuickInstallerClient _quickInstallerClient;
    private readonly ILogger<SWInstallsCacheService> _logger;
    private Task<bool>? _settingsTask;
    private Task<bool>? _softwareTask;
    private bool _gotSoftware;
    // When the installers held were received; the service sends them again only when its
    // definitions are newer than this.
    private DateTimeOffset _softwareReceivedTime = DateTimeOffset.MinValue;

    /// <summary>
    /// Capabilities fall back to a snapshot of the current machine's architectures.
    /// </summary>
    public SWInstallsCacheService(
        SettingsModel settings,
        ISoftwareClient softwareClient,
        IQuickInstallerClient quickInstallerClient,
        ILoggerFactory loggerFactory,
        ArchitectureCapabilities? capabilities = null)
    {
        _settings = settings;
        _softwareClient = softwareClient;
        _quickInstallerClient = quickInstallerClient;
        _logger = loggerFactory.CreateLogger<SWInstallsCacheService>();
        Capabilities = capabilities ?? WindowsArchitectureCapabilities.Current.Snapshot;
    }

    public ArchitectureCapabilities Capabilities { get; }

    public List<SWCategoryModel> Categories { get; private set; } = [];

    public List<SWLicenseType> LicenseTypes { get; private set; } = [];

    public List<SWInstaller> SoftwareInstalls { get; private set; } = [];

    /// <summary>
    /// True while the settings or the installers are being fetched.
    /// </summary>
    public bool IsBusy
    {
        get
        {
            lock (_sync)
                return _settingsTask is { IsCompleted: false } || _softwareTask is { IsCompleted: false };
        }
    }

    /// <summary>
    /// Starts fetching the client settings without waiting for them.
    /// </summary>
    public void StartGetSettings() => _ = EnsureGotSettingsAsync(CancellationToken.None);

    /// <summary>
    /// Starts asking the service for newer installers without waiting for them; the installers
    /// held stay in use until newer ones arrive.
    /// </summary>
    public void StartGetSoftwareInstalls(CancellationToken ct)
    {
        lock (_sync)
            StartSoftwareFetch(ct);
    }

    /// <summary>
    /// Returns false when the service did not answer with the client settings.
    /// </summary>
    public async Task<bool> EnsureGotSettingsAsync(CancellationToken ct)
    {
        while (true)
        {
            Task<bool> fetch;
            lock (_sync)
            {
                if (_settings.GotClientSettings)
                    return true;
                if (_settingsTask is not { IsCompleted: false })
                    _settingsTask = GetSettingsAsync(ct);
                fetch = _settingsTask;
            }

            try
            {
                return await fetch.WaitAsync(ct).ConfigureAwait(false);
            }
            // The fetch was started by a caller that has cancelled it; this caller starts its own.
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
            }
        }
    }

    /// <summary>
    /// Returns false when no installers could be had from the service.
    /// </summary>
    public async Task<bool> EnsureGotSoftwareAsync(CancellationToken ct)
    {
        while (true)
        {
            Task<bool> fetch;
            lock (_sync)
            {
                if (_gotSoftware && _softwareTask is not { IsCompleted: false })
                    return true;
                fetch = StartSoftwareFetch(ct);
            }

            try
            {
                return await fetch.WaitAsync(ct).ConfigureAwait(false);
            }
            // The fetch was started by a caller that has cancelled it; this caller starts its own.
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
            }
        }
    }

    /// <summary>
    /// The catalog rows for the names of an imported app list, for this machine's platforms and
    /// the preferred language.
    /// </summary>
    public Task<BrowseImportCandidatesResponse> GetBrowseImportCandidatesAsync(IReadOnlyList<string> names, CancellationToken ct)
    {
        var request = new BrowseImportCandidatesRequest(
            Environment.OSVersion.Version.ToString(),
            PackageArchitecturePolicy.ToPlatform(Capabilities.Host),
            PackageArchitecturePolicy.ToRequestMask(Capabilities),
            _settings.PreferredAppLanguage,
            names);

        return _softwareClient.GetBrowseImportCandidatesAsync(request, ct);
    }

    /// <summary>
    /// One page of the catalog for a browse query, for this machine's platforms and the preferred
    /// language.
    /// </summary>
    public Task<BrowseAppsResponse> SearchBrowseAppsAsync(string searchText, IReadOnlyList<int> categoryIds, bool searchAllCategories,
        LicenseTypeEnum licenseType, int installType, bool searchDescriptions, int pageIndex, CancellationToken ct)
    {
        var request = new BrowseAppsRequest(
            Environment.OSVersion.Version.ToString(),
            PackageArchitecturePolicy.ToPlatform(Capabilities.Host),
            PackageArchitecturePolicy.ToRequestMask(Capabilities),
            _settings.PreferredAppLanguage,
            searchText,
            categoryIds,
            searchAllCategories,
            licenseType,
            installType,
            searchDescriptions,
            pageIndex);

        return _softwareClient.SearchBrowseAppsAsync(request, ct);
    }

    /// <summary>
    /// The next caller that needs the installers gets them all from the service again.
    /// </summary>
    public void ResetSwCheck()
    {
        lock (_sync)
        {
            _gotSoftware = false;
            _softwareReceivedTime = DateTimeOffset.MinValue;
        }
    }

    // Called under _sync. A fetch already running is shared.
    private Task<bool> StartSoftwareFetch(CancellationToken ct)
    {
        if (_softwareTask is not { IsCompleted: false })
            _softwareTask = GetSoftwareInstallsAsync(_softwareReceivedTime, ct);
        return _softwareTask;
    }

    private async Task<bool> GetSettingsAsync(CancellationToken ct)
    {
        try
        {
            var response = await _quickInstallerClient.GetClientSettings(ct).ConfigureAwait(false);
            SetClientSettings(response.ClientSettings, response.Categories, response.LicenseTypes);
            return true;
        }
        catch (Exception exception) when (!ct.IsCancellationRequested)
        {
            OccurrenceLogger.TryLogOccurrence(_logger, FailureOccurrence.For(exception), LogLevel.Warning, QuickInstallerEventIds.ExpectedExternalFailure, exception, "Getting the client settings from the application server failed.");
            return false;
        }
    }

    private async Task<bool> GetSoftwareInstallsAsync(DateTimeOffset receivedTime, CancellationToken ct)
    {
        try
        {
            var requestTime = DateTimeOffset.UtcNow;
            var cache = await _softwareClient.GetSWCacheAsync(receivedTime, PackageArchitecturePolicy.ToRequestMask(Capabilities), ct).ConfigureAwait(false);
            // Null when the service's definitions are not newer than the installers held.
            if (cache != null)
            {
                SetClientSettings(cache.ClientSettings, cache.Categories, cache.LicenseTypes);
                SoftwareInstalls = cache.SoftwareInstalls;
                lock (_sync)
                {
                    _softwareReceivedTime = requestTime;
                    _gotSoftware = true;
                }
            }

            return _gotSoftware;
        }
        catch (Exception exception) when (!ct.IsCancellationRequested)
        {
            // The installers held, if any, stay in use.
            OccurrenceLogger.TryLogOccurrence(_logger, FailureOccurrence.For(exception), LogLevel.Warning, QuickInstallerEventIds.ExpectedExternalFailure, exception, "Getting the software installs from the application server failed.");
            return _gotSoftware;
        }
    }

    private void SetClientSettings(ClientSettings clientSettings, List<SWCategory> categories, List<SWLicenseType> licenseTypes)
    {
        Categories = categories.ToSWCategoryList();
        LicenseTypes = licenseTypes;
        // The app-name lists are applied before GotClientSettings tells the scans they can use them.
        clientSettings.SetClientServerSettings();
        _settings.ClientServerSettings = clientSettings;
        _settings.GotClientSettings = true;
    }
}
