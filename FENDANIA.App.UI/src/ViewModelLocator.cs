/*
 * Builds one service collection from objects StartupBootstrap created earlier, registers every
 * service as a singleton factory, then builds the provider into Ioc.Default. Nothing beyond those
 * startup objects exists until the first resolution after the build. The constructor then resolves
 * in a fixed order: the settings view model first, the diagnostic lifecycle and exception observer
 * next, then the main view model and the single-instance server. Finally it starts the activity
 * report and the pending analytics deletions without awaiting them. The view models named by
 * properties are read from the container on every access.
 */
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.DependencyInjection;
using FENDANIA.App.Models;
using FENDANIA.App.UI.Analytics;
using FENDANIA.App.UI.Diagnostics;
using FENDANIA.App.UI.Logging;
using FENDANIA.App.UI.Notifications;
using FENDANIA.App.UI.Operations;
using FENDANIA.App.UI.Presentation;
using FENDANIA.App.UI.ReleaseNotes;
using FENDANIA.App.UI.Services;
using FENDANIA.App.UI.Theming;
using FENDANIA.App.UI.ViewModels;
using FENDANIA.App.Web;
using FENDANIA.App.Web.Clients;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1.ClientUpdates;
using FENDANIA.PrivilegedOperations;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using QI.ReleaseNotes;
using ZalnoRia.Core.Windows.Configuration;
using ZalnoRia.Core.WPF.Helpers;
using ZalnoRia.InstalledApps.Services;

namespace FENDANIA.App.UI;

/// <summary>
/// The program's composition root, created by App.xaml as the "Locator" resource: it builds the
/// services and view models the jobs run through, registers them in Ioc.Default (MainViewModel's
/// constructor resolves from it) and exposes what the views and App read.
/// </summary>
public sealed class ViewModelLocator
{
    /// <summary>While set, a Windows logoff or shutdown is refused (work that must not be cut is running).</summary>
    public static bool PreventExit { get; set; }

    /// <summary>
    /// Everything here runs while the XAML resource is created, so a failure in any step stops the
    /// application's resources from loading.
    /// </summary>
    public ViewModelLocator()
    {
        // Supplies the objects made before the container: the logger factory, diagnostic consent,
        // settings storage and language provider. The factories below capture them directly
        // instead of resolving them.
        var startup = StartupBootstrap.Initialize();
        var loggerFactory = startup.LoggerFactory;
        var services = new ServiceCollection();
        services.AddQuickInstallerLogging(loggerFactory);
        // A single SettingsModel is shared by every service and view model that takes one; the
        // settings view model fills it with the stored values.
        services.AddSingleton<SettingsModel>();
        // The IApiClient that both catalogue clients below resolve comes from this call.
        services.ConfigureApiClient(QuickInstallerClientCredentials.ClientId, QuickInstallerClientCredentials.Scope, QuickInstallerClientCredentials.ApiKey);
        services.AddSingleton<ISoftwareClient>(sp => new SoftwareClient(sp.GetRequiredService<IApiClient>()));
        services.AddSingleton<IQuickInstallerClient>(sp => new QuickInstallerClient(sp.GetRequiredService<IApiClient>()));

        // Diagnostics and analytics: consent, the report queue and its deletion, the daily activity report.
        var diagnosticConsent = startup.DiagnosticConsent;
        // The same consent object is registered under its own type and as
        // IDiagnosticConsentCoordinator, and is also captured by the factories, so every consumer
        // sees one consent state.
        services.AddSingleton(diagnosticConsent);
        services.AddSingleton<IDiagnosticConsentCoordinator>(diagnosticConsent);
        services.AddSingleton<IWindowsConnectivitySource, WindowsConnectivitySource>();
        services.AddSingleton<IDiagnosticDeletionTokenStore>(sp => new DiagnosticDeletionTokenStore(sp.GetRequiredService<ILogger<DiagnosticDeletionTokenStore>>()));
        // The queue gets its own spool instance, created inside this factory rather than resolved,
        // so no other registration shares that spool.
        services.AddSingleton<IDiagnosticDeliveryQueue>(sp => new DiagnosticDeliveryQueue(
            new ProtectedDiagnosticReportSpool(sp.GetRequiredService<ILogger<ProtectedDiagnosticReportSpool>>()),
            sp.GetRequiredService<IDiagnosticDeletionTokenStore>(), sp.GetRequiredService<IQuickInstallerClient>(),
            sp.GetRequiredService<IWindowsConnectivitySource>(), diagnosticConsent, sp.GetRequiredService<ILogger<DiagnosticDeliveryQueue>>()));
        // Envelopes are built from sanitized data plus metadata that includes LogHelper's recent
        // structured events, then handed to the same delivery queue.
        services.AddSingleton<IFailureReporter>(sp => new DiagnosticFailureReporter(
            new DiagnosticEnvelopeBuilder(new DiagnosticSanitizer()),
            new ProductionDiagnosticEnvelopeMetadataProvider(LogHelper.RecentStructuredEventTrail),
            sp.GetRequiredService<IDiagnosticDeliveryQueue>(), diagnosticConsent, sp.GetRequiredService<ILogger<DiagnosticFailureReporter>>()));
        // The retry service and the lifecycle service after it share the deletion token store with
        // the delivery queue, through the singleton resolved above.
        services.AddSingleton<IDiagnosticDeletionRetryService>(sp => new DiagnosticDeletionRetryService(
            sp.GetRequiredService<IDiagnosticDeletionTokenStore>(), sp.GetRequiredService<IQuickInstallerClient>(), sp.GetRequiredService<ILogger<DiagnosticDeletionRetryService>>()));
        services.AddSingleton<IDiagnosticLifecycleService>(sp => new DiagnosticLifecycleService(
            diagnosticConsent, sp.GetRequiredService<IDiagnosticDeletionRetryService>(), sp.GetRequiredService<ILogger<DiagnosticLifecycleService>>()));
        services.AddSingleton(sp => new DiagnosticConsentSettingsWorkflow(diagnosticConsent, sp.GetRequiredService<IDiagnosticLifecycleService>()));
        services.AddSingleton<IDiagnosticConsentOfferCoordinator>(sp => new DiagnosticConsentOfferCoordinator(
            diagnosticConsent, new MaterialDesignDiagnosticConsentOfferPresenter(), sp.GetRequiredService<ILogger<DiagnosticConsentOfferCoordinator>>()));
        // Locale and version are passed as delegates, so they are read when needed; after a
        // language switch the current UI culture name is the one sent.
        services.AddSingleton(sp => new AnalyticsConsentCoordinator(startup.SettingsStorage,
            localeProvider: () => CultureInfo.CurrentUICulture.Name, appVersionProvider: () => AppVariables.AppVersion));
        // One identifier manager serves the deletion service, the settings workflow and the
        // activity report, so all three act on the same analytics state.
        services.AddSingleton(sp => new AnalyticsIdentifierManager(new FileAnalyticsStateStore(sp.GetRequiredService<ILogger<FileAnalyticsStateStore>>())));
        services.AddSingleton<IAnalyticsDeletionService>(sp => new AnalyticsDeletionService(
            sp.GetRequiredService<AnalyticsIdentifierManager>(), sp.GetRequiredService<IQuickInstallerClient>()));
        services.AddSingleton(sp => new AnalyticsConsentSettingsWorkflow(sp.GetRequiredService<AnalyticsConsentCoordinator>(),
            sp.GetRequiredService<AnalyticsIdentifierManager>(), sp.GetRequiredService<IAnalyticsDeletionService>()));
        services.AddSingleton(sp => new ActiveInstallationAnalytics(sp.GetRequiredService<AnalyticsConsentCoordinator>(),
            sp.GetRequiredService<AnalyticsIdentifierManager>(), new ProductionActiveInstallationAnalyticsMetadataProvider(),
            sp.GetRequiredService<IQuickInstallerClient>(), sp.GetRequiredService<ILogger<ActiveInstallationAnalytics>>()));

        // Notifications and the foreground operations' presentation.
        services.AddSingleton<IStatusPresenter>(_ => new StatusPresenter());
        services.AddSingleton<INotificationPreferenceSource>(sp => new SettingsNotificationPreferenceSource(sp.GetRequiredService<SettingsModel>()));
        services.AddSingleton<INotificationSoundPlayer, SystemNotificationSoundPlayer>();
        services.AddSingleton<INotificationActionRouter>(sp => new NotificationActionRouter(new WpfNotificationWindowActivator(), sp.GetRequiredService<ILogger<NotificationActionRouter>>()));
        services.AddSingleton<INotificationBroker>(sp => new NotificationBroker(sp.GetRequiredService<INotificationPreferenceSource>(),
            new QuickInstallerNotificationProvider(sp.GetRequiredService<INotificationActionRouter>(), sp.GetRequiredService<ILogger<QuickInstallerNotificationProvider>>()),
            sp.GetRequiredService<INotificationSoundPlayer>(), sp.GetRequiredService<ILogger<NotificationBroker>>(), actionRouter: sp.GetRequiredService<INotificationActionRouter>()));
        services.AddSingleton<IForegroundActivityGate, ForegroundActivityGate>();
        // A static method group is passed, so the suffix can be resolved before any MainViewModel
        // exists.
        services.AddSingleton<ITrayActivityPresenter>(_ => new TrayActivityPresenter("QuickInstaller", MainViewModel.ResolveTrayActivitySuffix));
        // Every foreground operation is presented through one coordinator and admitted through the
        // shared IForegroundActivityGate singleton.
        services.AddSingleton<IForegroundOperationRunner>(sp => new ForegroundOperationRunner(new OperationPresentationCoordinator(
            sp.GetRequiredService<IStatusPresenter>(), sp.GetRequiredService<ITrayActivityPresenter>(), loggerFactory.CreateLogger<OperationPresentationCoordinator>(),
            new DiagnosticForegroundFailureReporter(sp.GetRequiredService<IFailureReporter>()), sp.GetRequiredService<INotificationBroker>(),
            sp.GetRequiredService<INotificationPreferenceSource>(), sp.GetRequiredService<INotificationSoundPlayer>(), new WpfMainWindowPresentationState(),
            "QuickInstaller", "Cancelling…", TimeSpan.FromHours(1)), sp.GetRequiredService<IForegroundActivityGate>()));

        // Elevated work, downloads, installs and the catalog.
        services.AddSingleton<IPrivilegedHostAvailabilityService>(_ => new CurrentProcessPrivilegedHostAvailabilityService());
        services.AddSingleton<IAdministratorAccessConsentService>(sp => new RecordedAdministratorAccessConsentService(sp.GetRequiredService<IPrivilegedHostAvailabilityService>()));
        // One PrivilegedHostClient is created; the two interface registrations that follow forward
        // to it, so operations and handoffs use the same host connection.
        services.AddSingleton(sp => new PrivilegedHostClient(sp.GetRequiredService<IPrivilegedHostAvailabilityService>(), sp.GetRequiredService<ILogger<PrivilegedHostClient>>()));
        services.AddSingleton<IPrivilegedOperationClient>(sp => sp.GetRequiredService<PrivilegedHostClient>());
        services.AddSingleton<IPrivilegedHostHandoffClient>(sp => sp.GetRequiredService<PrivilegedHostClient>());
        services.AddSingleton<ICurrentUserMsixDeployment>(_ => new CurrentUserMsixDeployment(new WindowsCurrentUserMsixDeploymentPlatform()));
        services.AddSingleton<IResumableFetchStore>(_ => new ResumableFetchStore());
        // The store is resolved twice, but as a singleton it is the same instance for the session
        // service and the fetch service.
        services.AddSingleton<IAppPackageFetchService>(sp => new AppPackageFetchService(sp.GetRequiredService<SettingsModel>(), sp.GetRequiredService<ISoftwareClient>(), loggerFactory,
            new ResumableFetchSessionService(sp.GetRequiredService<IResumableFetchStore>(), new FetchRetryDelay(), loggerFactory), sp.GetRequiredService<IResumableFetchStore>()));
        services.AddSingleton<IAppPackageApplyService>(sp => new AppPackageApplyService(sp.GetRequiredService<ISoftwareClient>(), sp.GetRequiredService<IAdministratorAccessConsentService>(),
            sp.GetRequiredService<IPrivilegedOperationClient>(), new ZalnoRia.Core.Windows.Processes.ProcessService(),
            sp.GetRequiredService<ICurrentUserMsixDeployment>(), loggerFactory));
        // The cache service is one instance shared by the three list view models and the main view
        // model.
        services.AddSingleton(sp => new SWInstallsCacheService(sp.GetRequiredService<SettingsModel>(), sp.GetRequiredService<ISoftwareClient>(),
            sp.GetRequiredService<IQuickInstallerClient>(), loggerFactory));

        // Self-update and its licence.
        services.AddSingleton<IEulaAcceptanceService>(sp => new EulaAcceptanceService(
            new JsonEulaAcceptanceStore(Path.Combine(AppVariables.AppUserLocalStorageFolder, "ClientEulaAcceptance.json")),
            new MaterialDesignClientEulaPresenter(), sp.GetRequiredService<ILogger<EulaAcceptanceService>>()));
        services.AddSingleton<IClientUpdateOrchestrationService>(sp =>
        {
            // The launcher derives the coordinator's folder and the client-exe argument from this
            // path.
            var executable = Environment.ProcessPath!;
            var portable = ClientBuildIdentity.Edition == ClientEdition.Portable;
            // Portable passes null deployment mode and install scope. Every other edition is
            // described as a machine deployment with machine install scope, which the launcher
            // adds as arguments only for the installed edition.
            var options = new WindowsClientUpdateLauncherOptions(sp.GetRequiredService<SettingsModel>().ServiceUrl, AppVariables.AppVersion, executable,
                ClientUpdatePackageRoot.Resolve(ClientBuildIdentity.Edition, executable, AppContext.BaseDirectory), ClientBuildIdentity.Channel, ClientBuildIdentity.Edition,
                portable ? null : ClientDeploymentMode.Machine, portable ? null : InstallScopeType.Machine, ClientBuildIdentity.RuntimeIdentifier);
            // The shutdown callback runs on the UI thread and does nothing when no Application
            // exists.
            return new ClientUpdateOrchestrationService(options, sp.GetRequiredService<ISoftwareClient>(), new WindowsClientUpdateLauncher(options),
                sp.GetRequiredService<IEulaAcceptanceService>(), sp.GetRequiredService<ILogger<ClientUpdateOrchestrationService>>(),
                () => WpfHelper.Invoke(() => Application.Current?.Shutdown()));
        });
        services.AddSingleton<IAppUpdatesService>(sp => new AppUpdatesService(sp.GetRequiredService<SettingsModel>(), sp.GetRequiredService<ISoftwareClient>(),
            loggerFactory, sp.GetRequiredService<IClientUpdateOrchestrationService>()));

        // Settings, the pages and the main window.
        services.AddSingleton(sp => new SettingsViewModel(loggerFactory, sp.GetRequiredService<SettingsModel>(), startup.SettingsStorage, startup.LanguageProvider,
            new WpfThemeManager(loggerFactory), new ElevatedAutomaticUpdateTaskConfigurator(),
            sp.GetRequiredService<DiagnosticConsentSettingsWorkflow>(), sp.GetRequiredService<AnalyticsConsentSettingsWorkflow>(), sp.GetRequiredService<IFailureReporter>(),
            sp.GetRequiredService<ActiveInstallationAnalytics>()));
        // Each list view model is registered under its concrete type, with the interface
        // registration below forwarding to it, so the main, browse and locator readers share one
        // instance.
        services.AddSingleton(sp => new InstalledAppsViewModel(new InstalledAppsRegRepository(loggerFactory, null), loggerFactory, sp.GetRequiredService<SettingsModel>(),
            sp.GetRequiredService<IAppPackageFetchService>(), sp.GetRequiredService<IAppPackageApplyService>(), sp.GetRequiredService<IAppUpdatesService>(),
            sp.GetRequiredService<SWInstallsCacheService>(), sp.GetRequiredService<IForegroundOperationRunner>(), sp.GetRequiredService<IStatusPresenter>()));
        services.AddSingleton<IInstalledAppsViewModel>(sp => sp.GetRequiredService<InstalledAppsViewModel>());
        services.AddSingleton(sp => new PortableAppsViewModel(new PortableAppsRepository(loggerFactory), loggerFactory, sp.GetRequiredService<SettingsModel>(),
            sp.GetRequiredService<IAppPackageFetchService>(), sp.GetRequiredService<IAppPackageApplyService>(), sp.GetRequiredService<IAppUpdatesService>(),
            sp.GetRequiredService<SWInstallsCacheService>(), sp.GetRequiredService<IForegroundOperationRunner>(), sp.GetRequiredService<IStatusPresenter>()));
        services.AddSingleton<IPortableAppsViewModel>(sp => sp.GetRequiredService<PortableAppsViewModel>());
        // The browse page receives the installed and portable list view models, so it works
        // against the same rows the other pages show.
        services.AddSingleton(sp => new BrowseAppsViewModel(loggerFactory, sp.GetRequiredService<SettingsModel>(), sp.GetRequiredService<SWInstallsCacheService>(),
            sp.GetRequiredService<IAppPackageFetchService>(), sp.GetRequiredService<IAppPackageApplyService>(), sp.GetRequiredService<IInstalledAppsViewModel>(),
            sp.GetRequiredService<IPortableAppsViewModel>(), sp.GetRequiredService<IForegroundOperationRunner>(), sp.GetRequiredService<IStatusPresenter>()));
        services.AddSingleton<IBrowseAppsViewModel>(sp => sp.GetRequiredService<BrowseAppsViewModel>());
        services.AddSingleton<ISingleInstanceIpc>(_ => new MessageWindowSingleInstanceIpc());
        // The release notes coordinator is created when this factory runs, not resolved. Whether
        // this start was a scheduled one is decided from the startup arguments.
        services.AddSingleton(sp => new MainViewModel(loggerFactory, sp.GetRequiredService<IInstalledAppsViewModel>(), sp.GetRequiredService<SettingsViewModel>(),
            sp.GetRequiredService<IBrowseAppsViewModel>(), sp.GetRequiredService<IPortableAppsViewModel>(), sp.GetRequiredService<SWInstallsCacheService>(),
            sp.GetRequiredService<ISingleInstanceIpc>(), sp.GetRequiredService<INotificationBroker>(), sp.GetRequiredService<INotificationActionRouter>(),
            sp.GetRequiredService<IStatusPresenter>(), sp.GetRequiredService<ITrayActivityPresenter>(),
            diagnosticConsentOfferCoordinator: sp.GetRequiredService<IDiagnosticConsentOfferCoordinator>(),
            releaseNotesPresentationCoordinator: CreateReleaseNotes(loggerFactory),
            failureReporter: sp.GetRequiredService<IFailureReporter>(),
            clientUpdate: sp.GetRequiredService<IClientUpdateOrchestrationService>(),
            privilegedLaunchOwnerRequestHandler: new PrivilegedLaunchOwnerRequestHandler(sp.GetRequiredService<IPrivilegedHostHandoffClient>()),
            scheduledClientStartup: new ScheduledClientStartup(ScheduledClientInvocation.IsRequested(AppStartupInfo.Arguments))));

        // Ioc.Default accepts its services only once, so a second locator instance would throw
        // InvalidOperationException here.
        Ioc.Default.ConfigureServices(services.BuildServiceProvider());
        // The settings view model loads the stored settings into the model, so it comes first.
        SettingsVM = Ioc.Default.GetRequiredService<SettingsViewModel>();
        // Started without being awaited; the constructor continues while the lifecycle service
        // runs.
        Ioc.Default.GetRequiredService<IDiagnosticLifecycleService>().StartAsync(CancellationToken.None);
        // The cast requires LogHelper's trail to be a RecentStructuredEventTrail; otherwise the
        // constructor throws InvalidCastException.
        LogHelper.ConfigureDiagnosticExceptionObserver(new DiagnosticExceptionLoggerProvider(diagnosticConsent,
            Ioc.Default.GetRequiredService<IFailureReporter>(), (RecentStructuredEventTrail)LogHelper.RecentStructuredEventTrail,
            Ioc.Default.GetRequiredService<IWindowsConnectivitySource>()));
        // Resolving the main view model creates the list, browse and update services it depends
        // on. Those read the SettingsModel that the settings view model has already filled.
        Main = Ioc.Default.GetRequiredService<MainViewModel>();
        // The server is started only after the main view model, which holds this same IPC
        // instance, has been constructed.
        Ioc.Default.GetRequiredService<ISingleInstanceIpc>().StartServer();
        // Both tasks are discarded, so the constructor does not wait for any network call.
        _ = Ioc.Default.GetRequiredService<ActiveInstallationAnalytics>().RecordActivityAsync(CancellationToken.None);
        _ = ProcessPendingAnalyticsDeletionsAsync(loggerFactory.CreateLogger<AnalyticsDeletionService>());
    }

    /// <summary>
    /// Asks again for the deletion of usage analytics withdrawn while the service could not be
    /// reached; a failure is logged and leaves them pending.
    /// </summary>
    private static async Task ProcessPendingAnalyticsDeletionsAsync(ILogger logger)
    {
        // Because the caller discards this task, this catch is the only handler for its failures.
        try
        {
            await Ioc.Default.GetRequiredService<IAnalyticsDeletionService>().ProcessPendingAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "The withdrawn usage analytics could not be deleted yet; they stay pending");
        }
    }

    /// <summary>
    /// Resolved once in the constructor, so views bound to it keep the same instance.
    /// </summary>
    public SettingsViewModel SettingsVM { get; }

    public MainViewModel Main { get; }

    /// <summary>
    /// Each read resolves from Ioc.Default; as a singleton it returns the same instance that
    /// MainViewModel was given.
    /// </summary>
    public InstalledAppsViewModel InstalledAppsVM => Ioc.Default.GetRequiredService<InstalledAppsViewModel>();

    public PortableAppsViewModel PortableAppsVM => Ioc.Default.GetRequiredService<PortableAppsViewModel>();

    public BrowseAppsViewModel BrowseAppsVM => Ioc.Default.GetRequiredService<BrowseAppsViewModel>();

    /// <summary>The notes of this build from the embedded catalog, shown once after an upgrade.</summary>
    private static IReleaseNotesPresentationCoordinator? CreateReleaseNotes(ILoggerFactory loggerFactory)
    {
        // Without an entry assembly, no catalog can be read, so MainViewModel receives no release
        // notes coordinator.
        var assembly = System.Reflection.Assembly.GetEntryAssembly();
        if (assembly is null)
        {
            return null;
        }
        var channel = Version.Parse(AppVariables.AppVersion).Revision > 0 ? ReleaseNotesChannel.Main : ReleaseNotesChannel.Release;
        var selection = EmbeddedReleaseNotesCatalog.Load(assembly, channel, AppVariables.AppVersion);
        // The entry and the expanded-item limit come from the catalog selection, and a file marker
        // store decides whether the notes were already shown.
        return new ReleaseNotesPresentationCoordinator(selection.Entry, channel, selection.DetailsExpandedItemLimit,
            new FileReleaseNotesPresentationMarkerStore(), new MaterialDesignReleaseNotesPresenter(),
            loggerFactory.CreateLogger<ReleaseNotesPresentationCoordinator>());
    }
}
