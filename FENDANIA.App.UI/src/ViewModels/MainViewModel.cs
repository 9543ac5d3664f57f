/*
 * Acts as the main window's view model. It joins the installed, portable and browse page view
 * models, a settings workspace, self-update presentation, tray and toast notifications,
 * single-instance messages and the signed-in user. The constructor wires the event handlers and
 * starts the timers. Unless a scheduled startup is pending, it also queues the app list loading to
 * run once the dispatcher goes idle. Client-update events are moved onto the UI thread and drive a
 * three-valued presentation state, and that state gates most commands. Update announcements from
 * the pages are collected and published as one notification. Dispose detaches every handler and
 * timer that the constructor set up.
 */
using ZalnoRia.Core;
using ZalnoRia.Core.Windows;
using ZalnoRia.Core.Windows.Configuration;
using ZalnoRia.Core.Windows.Native;
using ZalnoRia.Core.WPF;
using ZalnoRia.Core.WPF.Helpers;
using ZalnoRia.Core.WPF.Localization;
using ZalnoRia.Core.WPF.Utils;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using FENDANIA.App.Models;
using FENDANIA.App.UI.Analytics;
using FENDANIA.App.UI.Diagnostics;
using FENDANIA.App.UI.Logging;
using FENDANIA.App.UI.Notifications;
using FENDANIA.App.UI.Operations;
using FENDANIA.App.UI.Presentation;
using FENDANIA.App.UI.ReleaseNotes;
using FENDANIA.App.UI.Services;
using FENDANIA.App.UI.Settings;
using FENDANIA.App.Web.Security;
using FENDANIA.Models.Shared;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Media;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;

namespace FENDANIA.App.UI.ViewModels
{
    /// <summary>
    /// The class presents automatic update runs through PresentAutomaticUpdateRun. Dispose removes
    /// the subscriptions added in the constructor, so the instance can be dropped without leaving
    /// handlers on long-lived services.
    /// </summary>
    public class MainViewModel : CommonViewModel, IDisposable, IAutomaticUpdateRunPresenter
    {
        /// <summary>
        /// Set when the program exits without its settings being saved (a second copy, /UNINSTALL,
        /// a failed start).
        /// </summary>
        public static bool SkipSaveSettings { get; set; }

        /// <summary>
        /// Makes Dispose idempotent: the first call sets it, and any later call returns at once.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Created by StartInitialClientUpdateCheck, which builds a new one each time it runs; it
        /// fires once, 1000 ms after starting.
        /// </summary>
        private FireOnceTimer? _initialAppUpdateCheckTimer;
        /// <summary>
        /// True when the process was launched as a scheduled startup. While it is set, the
        /// constructor skips the initial update check, and OnVMInitialized skips loading the app
        /// lists. ResumeScheduledClientStartup clears it and runs both.
        /// </summary>
        private bool _scheduledStartupPending;
        /// <summary>
        /// The periodic self-update timer. It exists only when a client-update service was
        /// supplied.
        /// </summary>
        private Timer? _clientUpdateTimer;
        /// <summary>
        /// Clears ViewSettings.AppStartNextMinimized 10 seconds after construction.
        /// </summary>
        private FireOnceTimer? _startupStateTimer;
        /// <summary>
        /// Counts the retry or repair actions that are running. It is raised and lowered with
        /// Interlocked, and the failure paths read it to defer the recovery dialog instead of
        /// stacking a second one.
        /// </summary>
        private int _clientUpdateRecoveryActionDepth;
        /// <summary>
        /// Set to 1 while the recovery dialog is shown and 0 otherwise. Interlocked.CompareExchange
        /// on this int lets only one caller open the dialog.
        /// </summary>
        private int _clientUpdateRecoveryDialogVisible;
        /// <summary>
        /// Set to 1 when a recovery dialog was asked for while one could not be shown. The finally
        /// block of ShowClientUpdateRecoveryDialogAsync swaps it back to 0 and shows the dialog
        /// again if it was 1.
        /// </summary>
        private int _clientUpdateRecoveryDialogPending;
        /// <summary>
        /// Each key is paired with one of the fixed GUIDs below. The same pair is used to publish a
        /// notification and to close it, so the broker can match the two.
        /// </summary>
        private const string AvailableUpdatesNotificationKey = "available-updates";
        private const string UpdatedApplicationsNotificationKey = "updated-applications";
        private const string AutomaticUpdateFailuresNotificationKey = "automatic-update-failures";
        private readonly INotificationBroker _notificationBroker;
        private readonly INotificationActionRouter _notificationActionRouter;
        private readonly IBlockingConditionQueue _blockingConditionQueue;
        private readonly IDiagnosticConsentOfferCoordinator? _diagnosticConsentOfferCoordinator;
        private readonly IReleaseNotesPresentationCoordinator? _releaseNotesPresentationCoordinator;
        private readonly IFailureReporter _failureReporter;
        private readonly IClientUpdateOrchestrationService? _clientUpdate;
        private readonly IClientUpdateRecoveryDialog _clientUpdateRecoveryDialog;
        private readonly IClientUpdateAvailableDialog _clientUpdateAvailableDialog;
        /// <summary>
        /// Changed only through SetClientUpdatePresentationState. That method raises the change
        /// notifications for the derived IsApplicationUpdateAvailable and IsApplyingClientUpdate
        /// properties and refreshes command availability.
        /// </summary>
        private ClientUpdatePresentationState _clientUpdatePresentationState;
        private readonly IUserContextService _userContextService;
        /// <summary>
        /// These fixed identifiers tag the three notification kinds. The action router's predicates
        /// compare incoming event ids against them.
        /// </summary>
        private readonly Guid _updatedNotificationId = Guid.Parse("944463E9-4612-4E20-A54F-AD1A4D80C6FC");
        private readonly Guid _updatesNotificationId = Guid.Parse("1C9DD95C-B107-494F-A081-09F1A2EEDE9B");
        private readonly Guid _automaticUpdateFailuresNotificationId = Guid.Parse("5B0C7A57-2F7E-4C49-9E07-4E0D2A7B3C61");
        /// <summary>
        /// Resolves which settings route to open when OpenSettingsWorkspace is called with or
        /// without an explicit target.
        /// </summary>
        private readonly SettingsSessionRouteMemory _settingsRouteMemory = new();
        private SettingsRoute _currentSettingsRoute = SettingsRoute.Default;
        /// <summary>
        /// Starts empty, and the MenuItems setter replaces it.
        /// </summary>
        private List<MenuItemModel> _menuItems = new(0);

        public SWInstallsCacheService SWInstallsCacheModel { get; }

        private IInstalledAppsViewModel? _installedAppsVM;
        /// <summary>
        /// Assigned once from the constructor argument. The page-related members use the
        /// null-forgiving operator on it and on the other page view models.
        /// </summary>
        public IInstalledAppsViewModel? InstalledAppsVM
        {
            get => _installedAppsVM;
            private set => SetProperty(ref _installedAppsVM, value);
        }

        private IBrowseAppsViewModel? _browseAppsVM;
        public IBrowseAppsViewModel? BrowseAppsVM
        {
            get => _browseAppsVM;
            private set => SetProperty(ref _browseAppsVM, value);
        }

        /// <summary>
        /// Neither this property nor IsApplyingClientUpdate has a backing field.
        /// SetClientUpdatePresentationState raises their change notifications by hand.
        /// </summary>
        public bool IsApplicationUpdateAvailable => _clientUpdatePresentationState == ClientUpdatePresentationState.Available;
        public bool IsApplyingClientUpdate => _clientUpdatePresentationState == ClientUpdatePresentationState.Applying;
        /// <summary>
        /// Comes from the static build identity, so it does not change during a run and raises no
        /// change notification.
        /// </summary>
        public bool IsPortableClientUpdate => ClientBuildIdentity.IsPortable;

        private string? _applicationUpdateVersion;
        public string? ApplicationUpdateVersion
        {
            get => _applicationUpdateVersion;
            private set => SetProperty(ref _applicationUpdateVersion, value);
        }

        private AsyncRelayCommand? _restartToApplicationUpdateCommand;
        /// <summary>
        /// Created lazily on first access. Its availability is re-evaluated whenever the
        /// presentation state changes and when the UpdateToolButtonsCanExecute message arrives.
        /// </summary>
        public AsyncRelayCommand RestartToApplicationUpdateCommand => _restartToApplicationUpdateCommand ??= new AsyncRelayCommand(
            RestartToApplicationUpdateAsync,
            CanRestartToApplicationUpdate);

        private IPortableAppsViewModel? _portableAppsVM;
        public IPortableAppsViewModel? PortableAppsVM
        {
            get => _portableAppsVM;
            private set => SetProperty(ref _portableAppsVM, value);
        }

        public SettingsViewModel SettingsVM { get; }

        public ITrayActivityPresenter TrayActivityPresenter { get; }

        public SettingsRoute CurrentSettingsRoute
        {
            get => _currentSettingsRoute;
            private set => SetProperty(ref _currentSettingsRoute, value);
        }

        private bool _isSettingsWorkspaceOpen;
        /// <summary>
        /// Both settings-workspace commands depend on this flag. They are refreshed only when
        /// SetProperty reports an actual change.
        /// </summary>
        public bool IsSettingsWorkspaceOpen
        {
            get => _isSettingsWorkspaceOpen;
            private set
            {
                if (SetProperty(ref _isSettingsWorkspaceOpen, value))
                {
                    OpenSettingsWorkspaceCommand.NotifyCanExecuteChanged();
                    CloseSettingsWorkspaceCommand.NotifyCanExecuteChanged();
                }
            }
        }

        private RelayCommand? _openSettingsWorkspaceCommand;
        /// <summary>
        /// Disabled while a dialog window is open or a client update is being applied.
        /// </summary>
        public RelayCommand OpenSettingsWorkspaceCommand => _openSettingsWorkspaceCommand ??= new RelayCommand(
            () => OpenSettingsWorkspace(),
            () => !IsWindowOpen && !IsApplyingClientUpdate);

        private AsyncRelayCommand? _closeSettingsWorkspaceCommand;
        public AsyncRelayCommand CloseSettingsWorkspaceCommand => _closeSettingsWorkspaceCommand ??= new AsyncRelayCommand(
            CloseSettingsWorkspaceAsync,
            () => IsSettingsWorkspaceOpen && !IsApplyingClientUpdate);

        /// <summary>
        /// Returns early during an update apply. It closes the app menu and sets the route before
        /// raising the open flag. With a null target, the route memory chooses the route.
        /// </summary>
        public void OpenSettingsWorkspace(SettingsRoute? target = null)
        {
            if (IsApplyingClientUpdate) return;
            IsAppMenuOpen = false;
            CurrentSettingsRoute = _settingsRouteMemory.Resolve(target);
            IsSettingsWorkspaceOpen = true;
        }

        /// <summary>
        /// The workspace stays open when the commit leaves the status at Saving or
        /// SavedEffectFailed. The user then still sees a save in progress or a failed task or cache
        /// effect.
        /// </summary>
        public async Task CloseSettingsWorkspaceAsync()
        {
            await CommitSettingsWorkspaceAsync();
            if (SettingsCommitBlocksClose(includeEffectOutcomes: true)) return;
            IsSettingsWorkspaceOpen = false;
        }

        /// <summary>
        /// Used on application exit. It commits only when the workspace is open, and it never
        /// closes the workspace or checks the resulting status.
        /// </summary>
        public async Task CommitSettingsWorkspaceOnExitAsync()
        {
            if (!IsSettingsWorkspaceOpen) return;
            await CommitSettingsWorkspaceAsync();
        }

        /// <summary>
        /// Pending owned-task changes count only while the workspace is open. With it closed this
        /// is false, even if SettingsVM still holds changes.
        /// </summary>
        public bool HasPendingSettingsWorkspaceTaskChanges => IsSettingsWorkspaceOpen && SettingsVM.HasPendingOwnedTaskChanges;

        /// <summary>
        /// The commit runs in order: save the settings, wait for the saves to finish, then apply
        /// the owned tasks and wait again. The second wait makes the CommitStatus that
        /// CloseSettingsWorkspaceAsync reads afterwards reflect the task application too.
        /// </summary>
        private async Task CommitSettingsWorkspaceAsync()
        {
            await SettingsVM.CommitPendingSettingsAsync();
            await SettingsVM.WhenSettingsCommitsIdleAsync();
            // Owned tasks are not applied while saving is still in progress.
            if (SettingsCommitBlocksClose(includeEffectOutcomes: false)) return;
            await SettingsVM.ApplyPendingOwnedTasksAsync();
            await SettingsVM.WhenSettingsCommitsIdleAsync();
        }

        /// <summary>
        /// Example with status SavedEffectFailed. The commit path passes false, so it goes on to
        /// apply the owned tasks. The close path passes true, so the workspace stays open. With
        /// status Saving, both paths stop.
        /// </summary>
        private bool SettingsCommitBlocksClose(bool includeEffectOutcomes)
        {
            var status = SettingsVM.CommitStatus;
            // The && binds tighter than ||. Saving always blocks, while a failed effect (task
            // schedule or cache) blocks only when includeEffectOutcomes is true. The close path
            // passes true, so those failures stay visible in the open workspace.
            return status is SettingsCommitDisplayState.Saving
                || includeEffectOutcomes && status is SettingsCommitDisplayState.SavedEffectFailed;
        }

        private List<ICommonViewModel>? _pageViewModels;
        /// <summary>
        /// Created lazily and appended to by the MenuItems setter. Its order gives the index stored
        /// in ViewSettings.SelectedViewIndex.
        /// </summary>
        public List<ICommonViewModel> PageViewModels => _pageViewModels ??= new List<ICommonViewModel>();

        /// <summary>
        /// Setting the list appends each item's view model to PageViewModels. It then restores the
        /// saved page. An index that is negative or not below the page count falls back to
        /// InstalledAppsVM. Example: with 3 pages, index 1 picks the second page, and index 3 picks
        /// InstalledAppsVM. The menu item for that page is then selected.
        /// </summary>
        public List<MenuItemModel>?  MenuItems
        {
            get => _menuItems;
            set
            {
                _menuItems = value!; 
                PageViewModels.AddRange(_menuItems.Select(x => x.ViewModel));
                CurrentViewModel = ViewSettings.SelectedViewIndex < 0 ||
                                   PageViewModels.Count <= ViewSettings.SelectedViewIndex
                    ? InstalledAppsVM!
                    : PageViewModels[ViewSettings.SelectedViewIndex];
                SelectedMenuItem = _menuItems.Single(x => x.ViewModel == _currentViewModel) ?? SelectedMenuItem;
            }
        }

        /// <summary>
        /// Most collaborators are optional and get defaults below. IUserContextService is taken
        /// from the global Ioc container rather than from a constructor argument.
        /// </summary>
        public MainViewModel(ILoggerFactory loggerFactory, IInstalledAppsViewModel installedAppVM,
            SettingsViewModel settingsVM, IBrowseAppsViewModel browseAppsVM, IPortableAppsViewModel portableAppsVM,
            SWInstallsCacheService swInstallsCacheModel, ISingleInstanceIpc instanceIpc,
            INotificationBroker notificationBroker, INotificationActionRouter notificationActionRouter,
            IStatusPresenter? statusPresenter = null, ITrayActivityPresenter? trayActivityPresenter = null,
            IBlockingConditionQueue? blockingConditionQueue = null,
            IDiagnosticConsentOfferCoordinator? diagnosticConsentOfferCoordinator = null,
            IReleaseNotesPresentationCoordinator? releaseNotesPresentationCoordinator = null,
            IFailureReporter? failureReporter = null, IClientUpdateOrchestrationService? clientUpdate = null,
            IClientUpdateRecoveryDialog? clientUpdateRecoveryDialog = null,
            IClientUpdateAvailableDialog? clientUpdateAvailableDialog = null,
            IPrivilegedLaunchOwnerRequestHandler? privilegedLaunchOwnerRequestHandler = null,
            ScheduledClientStartup? scheduledClientStartup = null) : base(
            loggerFactory.CreateLogger<MainViewModel>(), settingsVM.Settings, statusPresenter)
        {
            // A missing ScheduledClientStartup counts as not scheduled.
            _scheduledStartupPending = scheduledClientStartup?.IsScheduled == true;
            _instanceIpc = instanceIpc;
            _notificationBroker = notificationBroker;
            _notificationActionRouter = notificationActionRouter;
            // A null argument is replaced by a fresh BlockingConditionQueue,
            // NullFailureReporter.Instance or new dialog objects, so the later code can call these
            // fields without null checks.
            _blockingConditionQueue = blockingConditionQueue ?? new BlockingConditionQueue();
            _diagnosticConsentOfferCoordinator = diagnosticConsentOfferCoordinator;
            _releaseNotesPresentationCoordinator = releaseNotesPresentationCoordinator;
            _failureReporter = failureReporter ?? NullFailureReporter.Instance;
            _clientUpdate = clientUpdate;
            _clientUpdateRecoveryDialog = clientUpdateRecoveryDialog ?? new ClientUpdateRecoveryDialog();
            _clientUpdateAvailableDialog = clientUpdateAvailableDialog ?? new ClientUpdateAvailableDialog();
            _privilegedLaunchOwnerRequestHandler = privilegedLaunchOwnerRequestHandler;
            // The default tray presenter gets ResolveTrayActivitySuffix to turn an operation
            // intent into its localized tray suffix.
            TrayActivityPresenter = trayActivityPresenter ?? new TrayActivityPresenter(
                ProductName,
                ResolveTrayActivitySuffix);
            // The notification action handlers are registered once, in the constructor.
            RegisterNotificationActions();
            _userContextService = Ioc.Default.GetRequiredService<IUserContextService>();
            _userContextService.Changed += UserContextService_Changed;
            ViewSettings = settingsVM.Settings.AppViewSettings;
            // The client-update events are subscribed only when the service exists. Dispose
            // removes the same seven handlers under the same condition.
            if (_clientUpdate != null)
            {
                _clientUpdate.UpdateStaged += ClientUpdateOnStaged;
                _clientUpdate.InteractiveUpdateStaged += ClientUpdateOnInteractiveStaged;
                _clientUpdate.InteractiveCheckStarted += ClientUpdateOnInteractiveCheckStarted;
                _clientUpdate.InteractiveNoUpdate += ClientUpdateOnInteractiveNoUpdate;
                _clientUpdate.InteractiveFailure += ClientUpdateOnInteractiveFailure;
                _clientUpdate.ApplyStarting += ClientUpdateOnApplyStarting;
                _clientUpdate.ApplyCompleted += ClientUpdateOnApplyCompleted;
            }
            SWInstallsCacheModel = swInstallsCacheModel;
            SettingsVM = settingsVM;
            _installedAppsVM = installedAppVM;
            _browseAppsVM = browseAppsVM;
            _portableAppsVM = portableAppsVM;
            // In the designer, only the current view is set. IPC, settings handlers, timers,
            // messenger registration and app loading are all skipped.
            if (UIHelper.IsInDesignModeStatic)
            {
                CurrentViewModel = installedAppVM;
                return;
            }

            _instanceIpc.MessageReceived += OnInstanceMessageReceived;
            // Clears the changed flag left by loading, so later settings events start from a clean
            // state.
            Settings.SettingsChanged = false;
            SettingsVM.SettingsHasEvent += AppSettingsOnSettingsHasEvent;
            SettingsVM.OnDeleteCache += SettingsVMOnOnDeleteCache;
            // The exit handler is hooked only when a WPF Application object exists.
            if (Application.Current != null) Application.Current.Exit += Application_Exit;
            try
            {
                // Blocks the constructor for at most 3 seconds. On timeout Wait returns false,
                // which is ignored, and construction goes on. A faulted load surfaces as an
                // AggregateException, which is logged below.
                _userContextService.LoadFromStoreAsync(CancellationToken.None)
                    .Wait(TimeSpan.FromSeconds(3));
            }
            catch (Exception ex)
            {
                LogMainFailure(ex, LogLevel.Error, QuickInstallerEventIds.StartupFailure,
                    "Error occurred while loading user context.");
            }

            try
            {
                // Each startup step has its own try, so a failure here does not stop the update
                // timers or the messenger registration.
                SWInstallsCacheModel.StartGetSettings();
            }
            catch (Exception ex)
            {
                LogMainFailure(ex, LogLevel.Error, QuickInstallerEventIds.StartupFailure,
                    "Error occurred while starting SW installs cache.");
            }

            try
            {
                if (_clientUpdate != null)
                {
                    // On a scheduled startup, the one-shot check is left to
                    // ResumeScheduledClientStartup. The six-hour timer below is still created.
                    if (!_scheduledStartupPending)
                    {
                        StartInitialClientUpdateCheck();
                    }
                    // The periodic client-update tick first fires 6 hours after construction and
                    // repeats every 6 hours; the day's active-installation report goes with it. The
                    // initial check is done separately, 1 s after start.
                    _clientUpdateTimer = new Timer(async (_) =>
                    {
                        // The analytics service is resolved from the container on every tick.
                        // Activity is recorded only after TimerTickAsync has completed without
                        // throwing.
                        await _clientUpdate.TimerTickAsync(CancellationToken.None);
                        await Ioc.Default.GetRequiredService<ActiveInstallationAnalytics>().RecordActivityAsync(CancellationToken.None);
                    }, null, TimeSpan.FromHours(6), TimeSpan.FromHours(6));
                }
                // OnRefreshView also clears this flag, so a refresh inside the first 10 seconds
                // clears it earlier than the timer.
                _startupStateTimer = new FireOnceTimer(() =>
                {
                    ViewSettings.AppStartNextMinimized = false;
                }, 10_000);
                _startupStateTimer.Start();
            }
            catch (Exception ex)
            {
                LogMainFailure(ex, LogLevel.Error, QuickInstallerEventIds.StartupFailure,
                    "Error occurred while initializing main view model.");
            }

            // The handler receives the recipient as r and casts it back to call
            // HandleMainViewMessage. Dispose unregisters it with UnregisterAll.
            Messenger.Register<FENDANIA.App.UI.Messaging.MainViewMessage>(this,
                (r, m) => ((MainViewModel)r!).HandleMainViewMessage(m));
            Logger.LogDebug("MainVM initialized");
            // Starts the app list loading unless a scheduled startup is still pending.
            OnVMInitialized();
        }

        public async ValueTask PresentPendingBlockingConditionsAsync(
            bool windowIsVisibleAndActive,
            CancellationToken cancellationToken = default)
        {
            // Whether the window is visible and active is passed through, so the queue decides
            // what to present now and what to keep pending.
            await _blockingConditionQueue.PresentPendingAsync(windowIsVisibleAndActive, cancellationToken);
        }

        /// <summary>
        /// Without a coordinator, the result is a completed false. Otherwise the coordinator gets
        /// SettingsVM.ApplySharingChoicesAsync to apply whatever the user picks.
        /// </summary>
        public ValueTask<bool> PresentDiagnosticConsentOfferIfEligibleAsync(
            Func<bool> isWindowVisibleAndActive,
            CancellationToken cancellationToken = default) =>
            _diagnosticConsentOfferCoordinator?.PresentIfEligibleAsync(
                isWindowVisibleAndActive,
                SettingsVM.ApplySharingChoicesAsync,
                cancellationToken) ?? ValueTask.FromResult(false);

        /// <summary>
        /// Yields false when no release-notes coordinator was supplied.
        /// </summary>
        public ValueTask<bool> PresentReleaseNotesIfEligibleAsync(
            Func<bool> isWindowReady,
            CancellationToken cancellationToken = default) =>
            _releaseNotesPresentationCoordinator?.PresentIfEligibleAsync(isWindowReady, cancellationToken)
            ?? ValueTask.FromResult(false);

        /// <summary>
        /// Falls back to looking the coordinator up in the Ioc container. If neither source has
        /// one, nothing is persisted.
        /// </summary>
        public void PersistReleaseNotesBaselineOnGracefulExit()
        {
            (_releaseNotesPresentationCoordinator
             ?? Ioc.Default.GetService<IReleaseNotesPresentationCoordinator>())?.PersistBaselineOnGracefulExit();
        }

        /// <summary>
        /// Builds the failure occurrence from the exception itself, so every startup and settings
        /// failure logged here carries an occurrence id tied to that exception.
        /// </summary>
        private void LogMainFailure(
            Exception exception,
            LogLevel level,
            EventId eventId,
            string messageTemplate,
            params object?[] arguments) =>
            OccurrenceLogger.TryLogOccurrence(
                Logger,
                FailureOccurrence.For(exception),
                level,
                eventId,
                exception,
                messageTemplate,
                arguments);

        /// <summary>
        /// Runs once. The flag is cleared before OnVMInitialized is called, because that method
        /// returns early while the flag is set. A second call returns immediately.
        /// </summary>
        public void ResumeScheduledClientStartup()
        {
            if (!_scheduledStartupPending) return;
            _scheduledStartupPending = false;
            StartInitialClientUpdateCheck();
            OnVMInitialized();
        }

        /// <summary>
        /// The check runs 1000 ms after this call, on the one-shot timer, and any exception it
        /// throws is not observed here.
        /// </summary>
        private void StartInitialClientUpdateCheck()
        {
            if (_clientUpdate == null) return;
            _initialAppUpdateCheckTimer = new FireOnceTimer(async () =>
                    await _clientUpdate.StartupAsync(CancellationToken.None), 1000);
            _initialAppUpdateCheckTimer.Start();
        }

        private void OnVMInitialized()
        {
            Logger.LogDebug("MainVM OnInitialized");
            if (_scheduledStartupPending)
            {
                return;
            }

            // Fire-and-forget. StartLoadingAppsAfterDispatcherIdleAsync catches and logs its own
            // failures.
            _ = StartLoadingAppsAfterDispatcherIdleAsync();
        }

        /// <summary>
        /// Queues an empty callback at ApplicationIdle priority and awaits it. That task completes
        /// only after higher-priority dispatcher work, such as input and rendering, has been
        /// drained. The loading then runs on the thread pool. Without a dispatcher, the loading
        /// starts on the thread pool at once.
        /// </summary>
        private async Task StartLoadingAppsAfterDispatcherIdleAsync()
        {
            try
            {
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher == null)
                {
                    await Task.Run(LoadAppsOnStartupAsync)
                        .ConfigureAwait(false);
                    return;
                }

                await dispatcher.InvokeAsync(
                        () => { },
                        System.Windows.Threading.DispatcherPriority.ApplicationIdle)
                    .Task
                    .ConfigureAwait(false);
                await Task.Run(LoadAppsOnStartupAsync).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogMainFailure(ex, LogLevel.Error, QuickInstallerEventIds.StartupFailure,
                    "Error occurred while scheduling app loading.");
            }
        }

        /// <summary>
        /// Maps each operation intent to a localized tray suffix. An intent value not listed throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        internal static string ResolveTrayActivitySuffix(ForegroundOperationIntent intent) => intent switch
        {
            ForegroundOperationIntent.Scan => Loc.Get("TrayActivity.Scanning"),
            ForegroundOperationIntent.CheckForUpdates => Loc.Get("TrayActivity.CheckingForUpdates"),
            ForegroundOperationIntent.Download => Loc.Get("TrayActivity.Downloading"),
            ForegroundOperationIntent.Update => Loc.Get("TrayActivity.Updating"),
            ForegroundOperationIntent.Install => Loc.Get("TrayActivity.Installing"),
            ForegroundOperationIntent.Uninstall => Loc.Get("TrayActivity.Uninstalling"),
            ForegroundOperationIntent.Delete => Loc.Get("TrayActivity.Deleting"),
            ForegroundOperationIntent.Import => Loc.Get("TrayActivity.Importing"),
            ForegroundOperationIntent.Maintenance => Loc.Get("TrayActivity.Maintenance"),
            _ => throw new ArgumentOutOfRangeException(nameof(intent), intent, null)
        };

        /// <summary>
        /// When the startup arguments trigger an automatic update run, HandleAutoInstallUpdates
        /// returns true and the normal list loading is skipped. Otherwise the installed and
        /// portable lists load concurrently, and their failures surface through Task.WhenAll.
        /// </summary>
        private async Task LoadAppsOnStartupAsync()
        {
            try
            {
                var toInstallApps = HandleAutoInstallUpdates(AppStartupInfo.ArgumentsDictionary);
                if (!toInstallApps)
                {
                    var installedAppsLoading = LoadInstalledAppsOnStartupAsync();
                    var portableAppsLoading = LoadPortableAppsOnStartupAsync();
                    await Task.WhenAll(installedAppsLoading, portableAppsLoading);
                }
            }
            catch (Exception ex)
            {
                LogMainFailure(ex, LogLevel.Error, QuickInstallerEventIds.StartupFailure,
                    "Error occurred while loading apps.");
            }
        }

        /// <summary>
        /// The ScanOnStartup setting decides whether LoadListIfNeededAsync scans. The portable list
        /// uses PortableScanOnStartup in the same way.
        /// </summary>
        private Task LoadInstalledAppsOnStartupAsync() =>
            InstalledAppsVM!.LoadListIfNeededAsync(Settings.ScanOnStartup);

        private Task LoadPortableAppsOnStartupAsync() =>
            PortableAppsVM!.LoadListIfNeededAsync(Settings.PortableScanOnStartup);

        /// <summary>
        /// A message goes to the privileged-launch handler first. If that handler recognizes it,
        /// its result decides whether the window is activated and what is returned. Otherwise, on
        /// the UI thread, "ACTIVATE" shows the window. "LOGIN_RETRY" shows the window and then an
        /// error box. Any other text is parsed as command-line arguments. accepted is written
        /// inside the WpfHelper.Invoke callback and read after it returns.
        /// </summary>
        private bool OnInstanceMessageReceived(string message)
        {
            var accepted = false;
            try
            {
                var privilegedResult = _privilegedLaunchOwnerRequestHandler?.Handle(message);
                if (privilegedResult?.IsRecognized == true)
                {
                    if (privilegedResult.ActivateWindow)
                    {
                        WpfHelper.Invoke(() => { OnActivateApp(); });
                    }

                    accepted = privilegedResult.IsAccepted;
                }
                else
                {
                    WpfHelper.Invoke(() =>
                    {
                        Logger.LogDebug("{Message}", message);

                        if (message == "ACTIVATE")
                        {
                            accepted = OnActivateApp();
                            return;
                        }

                        if (message == "LOGIN_RETRY")
                        {
                            accepted = OnActivateApp();
                            if (accepted)
                            {
                                // The error box is queued with BeginInvoke, so the current
                                // callback, and with it the IPC reply, does not wait for the user
                                // to dismiss the box.
                                Application.Current.Dispatcher.BeginInvoke(() =>
                                    Loc.Get("QIAppWeb.LoginCallbackUnavailableMessage")
                                        .ShowErrorBox(Loc.Get("QIAppWeb.LoginCallbackErrorTitle")));
                            }

                            return;
                        }

                        // Text such as "/CHECKAPPUPDATES /INSTALLED" can start an automatic update
                        // run. The return value says whether one was queued.
                        accepted = GotTextAction(message);
                    });
                }
            }
            catch (Exception ex)
            {
                LogMainFailure(
                    ex,
                    LogLevel.Error,
                    QuickInstallerEventIds.IpcFailure,
                    "Error OnInstanceMessageReceived.");
            }

            return accepted;
        }

        /// <summary>
        /// Each handler has a predicate that must match the event id. The available-updates action
        /// needs at least one update still present. The updated-applications action needs the
        /// relevance flag, and its handler clears that flag, so it acts once per published
        /// notification.
        /// </summary>
        private void RegisterNotificationActions()
        {
            _notificationActionRouter.RegisterHandler(
                NotificationActionId.ShowAvailableUpdates,
                eventId => eventId == _updatesNotificationId && GetAvailableUpdateCount() > 0,
                (_, _) =>
                {
                    // Only the lists that still have updates are switched to show them as checked.
                    WpfHelper.Invoke(() =>
                    {
                        if (InstalledAppsVM!.Apps.GetAppsWithUpdate().Count > 0)
                            InstalledAppsVM.SetUpdatesChecked();
                        if (PortableAppsVM!.Apps.GetAppsWithUpdate().Count > 0)
                            PortableAppsVM.SetUpdatesChecked();
                    });
                    return ValueTask.CompletedTask;
                });
            _notificationActionRouter.RegisterHandler(
                NotificationActionId.ShowUpdatedApplications,
                eventId => eventId == _updatedNotificationId && _updatedApplicationsNotificationRelevant,
                (_, _) =>
                {
                    _updatedApplicationsNotificationRelevant = false;
                    return ValueTask.CompletedTask;
                });
        }

        /// <summary>
        /// The sum of the updates offered by the installed and the portable lists, for example 2 +
        /// 1 = 3.
        /// </summary>
        private int GetAvailableUpdateCount() =>
            InstalledAppsVM!.Apps.GetAppsWithUpdate().Count +
            PortableAppsVM!.Apps.GetAppsWithUpdate().Count;

        /// <summary>
        /// Publishing failures are logged as warnings and never rethrown. Callers discard the
        /// returned task.
        /// </summary>
        private async Task PublishNotificationAsync(NotificationEvent notification)
        {
            try
            {
                await _notificationBroker.PublishAsync(notification);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Publishing notification {NotificationEventKey} failed.", notification.EventKey);
            }
        }

        /// <summary>
        /// Failures to close are logged only at Debug level, for example when the notification is
        /// already gone.
        /// </summary>
        private async Task CloseNotificationAsync(NotificationIdentity notification)
        {
            try
            {
                await _notificationBroker.CloseAsync(notification);
            }
            catch (Exception ex)
            {
                Logger.LogDebug(
                    ex,
                    "Removing notification {NotificationEventId} failed.",
                    notification.EventId);
            }
        }

        /// <summary>
        /// The depth is incremented before the action and decremented in finally, so a retry or
        /// repair that throws still leaves the counter balanced. Failures raised while it is above
        /// 0 defer the recovery dialog.
        /// </summary>
        private async ValueTask RunClientUpdateRecoveryActionAsync(Func<Task> action)
        {
            Interlocked.Increment(ref _clientUpdateRecoveryActionDepth);
            try
            {
                await action();
            }
            finally
            {
                Interlocked.Decrement(ref _clientUpdateRecoveryActionDepth);
            }
        }

        private void UserContextService_Changed(object? sender, UserContext? e)
        {
            SetLoggedInUser(e);
        }

        private bool OnActivateApp()
        {
            return ShowMainWindow();
        }

        /// <summary>
        /// Lets other code feed a single-instance message through the same handling as IPC,
        /// including the return value that reports acceptance.
        /// </summary>
        public bool AcceptInstanceMessage(string message) => OnInstanceMessageReceived(message);

        #region "View settings"

        /// <summary>
        /// Assigned in the constructor from the loaded settings. The selected page index and the
        /// start-minimized flag are stored here.
        /// </summary>
        public AppViewSettings ViewSettings { get; }

        /// <summary>
        /// Messages with an unlisted id are ignored.
        /// </summary>
        private void HandleMainViewMessage(FENDANIA.App.UI.Messaging.MainViewMessage msg)
        {
            switch (msg.MessageId)
            {
                case FENDANIA.App.UI.Messaging.MainViewMessageIds.RestartIfNeeded:
                    OpenRestartWindowsCommand.Execute(null);
                    break;
                case FENDANIA.App.UI.Messaging.MainViewMessageIds.UpdatesAvailable:
                    OnUpdatesAvailable(msg.AppsViewModel);
                    break;
                case FENDANIA.App.UI.Messaging.MainViewMessageIds.CheckForAppUpdate:
                    // An app-update check requested by message runs silently through the timer
                    // path, and only when the setting enables checks.
                    if (Settings.AppUpdateCheckEnabled)
                    {
                        _ = CheckForAppUpdate(true);
                    }
                    break;
                case FENDANIA.App.UI.Messaging.MainViewMessageIds.UpdateAvailabilityChanged:
                    OnUpdateAvailabilityChanged();
                    break;
                // Re-evaluates every command whose availability depends on the busy state, login
                // state or update state of the pages.
                case FENDANIA.App.UI.Messaging.MainViewMessageIds.UpdateToolButtonsCanExecute:
                    OnPropertyChanged(nameof(IsBusy));
                    CheckUpdatesCommand.NotifyCanExecuteChanged();
                    OpenAppMenuCommand.NotifyCanExecuteChanged();
                    OpenSettingsWorkspaceCommand.NotifyCanExecuteChanged();
                    HideWindowCommand.NotifyCanExecuteChanged();
                    ExitApplicationCommand.NotifyCanExecuteChanged();
                    RefreshViewCommand.NotifyCanExecuteChanged();
                    RestartToApplicationUpdateCommand.NotifyCanExecuteChanged();
                    OnPropertyChanged(nameof(ShowWindowCommand));
                    OnPropertyChanged(nameof(LoggedInUserName));
                    OpenWindowCommand.NotifyCanExecuteChanged();
                    LogoutUser.NotifyCanExecuteChanged();
                    LoginUser.NotifyCanExecuteChanged();
                    break;
                case FENDANIA.App.UI.Messaging.MainViewMessageIds.ReportBackgroundException:
                    // A message without failure data queues nothing.
                    if (msg.Failure != null) _failureReporter.TryQueue(msg.Failure);
                    break;
            }
        }

        /// <summary>
        /// Only closes the available-updates notification once both lists reach zero updates. It
        /// never publishes one.
        /// </summary>
        private void OnUpdateAvailabilityChanged()
        {
            var updates = InstalledAppsVM!.Apps.GetAppsWithUpdate().Count +
                          PortableAppsVM!.Apps.GetAppsWithUpdate().Count;
            if (updates == 0)
            {
                _ = CloseNotificationAsync(
                    new NotificationIdentity(_updatesNotificationId, AvailableUpdatesNotificationKey));
            }
        }

        /// <summary>
        /// These fields debounce update announcements. One task runs at a time, and senders
        /// arriving while it runs are collected into the set and handled by that task.
        /// </summary>
        private CancellationTokenSource? _onUpdatesAvailableCancellation;
        private Task? _onUpdatesAvailableTask;
        private readonly HashSet<object?> _updatesAvailableAnnouncingSenders = new();

        /// <summary>
        /// Records the sender and starts at most one announcement task. That task waits 2 seconds,
        /// then waits while IsBusy stays true for up to 600 one-second steps. On the UI thread, it
        /// takes and clears the senders and counts updates only for the lists that announced.
        /// Example: installed 3 and portable 0 gives a total line of 3 plus the installed line
        /// alone.
        /// </summary>
        private void OnUpdatesAvailable(object sender)
        {
            lock (_updatesAvailableAnnouncingSenders)
            {
                _updatesAvailableAnnouncingSenders.Add(sender);
            }

            // A running task will pick this sender up from the set, so no second task is started.
            if (_onUpdatesAvailableTask?.IsCompleted == false) return;
            _onUpdatesAvailableCancellation?.Dispose();
            var cancellation = new CancellationTokenSource();
            _onUpdatesAvailableCancellation = cancellation;
            var ct = cancellation.Token;
            _onUpdatesAvailableTask = Task.Run(async () =>
            {
                // Allow other updates to arrive from InstalledAppsVM/PortableAppsVM before publishing a single aggregated event.
                await Task.Delay(2000, ct);
                // Wait for a user chosen app check.
                for (var i = 0;
                     i < 600 /*Max ~10 minutes*/ && IsBusy && !ct.IsCancellationRequested;
                     i++)
                    await Task.Delay(1000, ct);
                // Cancellation from Dispose ends the task here. A cancelled Task.Delay throws
                // instead, and the continuation below runs in both cases.
                if (ct.IsCancellationRequested) return;
                WpfHelper.Invoke(() =>
                {
                    HashSet<object?> snapshot;
                    lock (_updatesAvailableAnnouncingSenders)
                    {
                        snapshot = new HashSet<object?>(_updatesAvailableAnnouncingSenders);
                        _updatesAvailableAnnouncingSenders.Clear();
                    }

                    // These early returns come after the set was cleared, so those announcements
                    // are dropped. A notification appears only when the main window exists, is
                    // minimized and no full-screen app is in the foreground.
                    if (ScreenRepository.IsForegroundFullScreen()) return;
                    var mainWindow = Application.Current?.MainWindow;
                    if (mainWindow is not { WindowState: WindowState.Minimized }) return;
                    var installedUpdates = snapshot.Contains(InstalledAppsVM) ? InstalledAppsVM!.Apps.GetAppsWithUpdate().Count : 0;
                    var portableUpdates = snapshot.Contains(PortableAppsVM) ? PortableAppsVM!.Apps.GetAppsWithUpdate().Count : 0;
                    if (installedUpdates == 0 && portableUpdates == 0) return;

                    // The total line comes first, followed by one line for each list with a
                    // non-zero count.
                    var message = Loc.Get("Notifications.AvailableUpdatesFormat", installedUpdates + portableUpdates);
                    if (installedUpdates != 0)
                        message += "\n" + Loc.Get("Notifications.AvailableInstalledUpdatesFormat", installedUpdates);
                    if (portableUpdates != 0)
                        message += "\n" + Loc.Get("Notifications.AvailablePortableUpdatesFormat", portableUpdates);
                    // Uses the available-updates id and key, so OnUpdateAvailabilityChanged can
                    // close this same notification later. The action id links it to the handler
                    // registered in RegisterNotificationActions.
                    _ = PublishNotificationAsync(new NotificationEvent(
                        _updatesNotificationId,
                        AvailableUpdatesNotificationKey,
                        ProductName,
                        message,
                        NotificationSeverity.Information,
                        TimeSpan.FromHours(24),
                        NotificationActionId.ShowAvailableUpdates));
                });
            }, ct).ContinueWith(_ =>
            {
                // The field is cleared only if it still holds this run's source, so a later run's
                // source is never lost. This run's source is always disposed.
                if (ReferenceEquals(_onUpdatesAvailableCancellation, cancellation))
                    _onUpdatesAvailableCancellation = null;
                cancellation.Dispose();
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        /// <summary>
        /// Runs three exit steps through ApplicationExitCleanup with a failure callback: persist
        /// the release-notes baseline, save the view settings, then reboot Windows when
        /// RestartWindowsOnAppClose is set.
        /// </summary>
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            ApplicationExitCleanup.Execute(
                [
                    PersistReleaseNotesBaselineOnGracefulExit,
                    SettingsVM.SaveViewSettings,
                    () =>
                    {
                        if (!Settings.RestartWindowsOnAppClose) return;
                        SystemSounds.Exclamation.Play();
                        WinShutDown.ShutdownWindows(RestartOptionsEnum.Reboot, false);
                    }
                ],
                ReportExitCleanupFailure);
        }

        private void ReportExitCleanupFailure(Exception exception)
        {
            ApplicationExitFailureReporter.Report(exception, Logger, _failureReporter);
        }

        /// <summary>
        /// Row height becomes 30 for the simple list view and 40 otherwise. The current page's view
        /// is refreshed when the height changed or the icon setting has a previous value. Example:
        /// switching to the simple list moves 40 to 30 and refreshes. The finally block always
        /// resets SettingsChanged, even after a failure.
        /// </summary>
        private void AppSettingsOnSettingsHasEvent(object sender, EventArgs eventArgs)
        {
            try
            {
                var prevAppsRowsHeight = StaticProperties.AppsRowHeight;
                StaticProperties.AppsRowHeight = Settings.ShowSimpleListView ? 30 : 40;
                //NOTE: Saved Icon and RowHeight ViewValue settings are applied immediately (Null after Save&Apply settings is clicked)
                var cancelVisibilityChanged = prevAppsRowsHeight != StaticProperties.AppsRowHeight ||
                                              Settings.PrevShowAppIcons != null;
                // Directory sizes are recalculated only when that setting changed, is now on, and
                // the installed list is not refreshing.
                if (SettingsVM.Settings.PrevGetDirSizes != null)
                {
                    if (SettingsVM.Settings.GetDirSizes && !InstalledAppsVM!.IsRefreshing)
                        InstalledAppsVM!.GetDirSizesAsync();
                }

                if (cancelVisibilityChanged)
                    // Refresh the current view only.
                    if (CurrentViewModel == InstalledAppsVM)
                        InstalledAppsVM!.View.Refresh();
                    else if (CurrentViewModel == PortableAppsVM)
                        PortableAppsVM!.View.Refresh();
                    else if (CurrentViewModel == BrowseAppsVM)
                        BrowseAppsVM!.View.Refresh();

                InstalledAppsVM!.UpdateToolButtonsCanExecute();
                PortableAppsVM!.UpdateToolButtonsCanExecute();
                BrowseAppsVM!.UpdateToolButtonsCanExecute();
                // A change to the beta setting refreshes the installed updates on the thread pool
                // without awaiting.
                if (SettingsVM.Settings.PrevIncludeBetas != null)
                    _ = Task.Run(() =>
                        InstalledAppsVM!.RefreshUpdates());
                SWInstallsCacheModel.ResetSwCheck();
            }
            catch (Exception ex)
            {
                LogMainFailure(
                    ex,
                    LogLevel.Critical,
                    QuickInstallerEventIds.SettingsFailure,
                    "QuickInstaller settings refresh");
                // Besides the critical log entry, the full exception text is shown in a modal
                // error box.
                MessageBox.Show(ex.ToString(), null, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SettingsVM.Settings.SettingsChanged = false;
            }
        }

        /// <summary>
        /// Deletes the contents of the temp folder, then requests non-forced refreshes of both
        /// lists without awaiting them.
        /// </summary>
        private void SettingsVMOnOnDeleteCache(object sender, EventArgs e)
        {
            FileHelper.DeleteDirectoryContents(AppVariables.AppTempFolder, false);
            _ = InstalledAppsVM!.RequestRefreshAsync(false);
            _ = PortableAppsVM!.RequestRefreshAsync(false);
        }

        private ICommonViewModel? _currentViewModel;

        /// <summary>
        /// The setter and SelectedMenuItem call each other. The equality checks at the start of
        /// both stop the loop after one round. Opening the browse page triggers a non-forced
        /// refresh. The stored index is -1 when the view model is not in PageViewModels.
        /// </summary>
        public ICommonViewModel CurrentViewModel
        {
            get => _currentViewModel!;
            set
            {
                if (_currentViewModel == value) return;
                SetProperty(ref _currentViewModel, value);
                if (_currentViewModel == BrowseAppsVM) OnRefreshView(false);
                ViewSettings.SelectedViewIndex = PageViewModels.IndexOf(_currentViewModel!);
                SelectedMenuItem = MenuItems?.Single(x => x.ViewModel == _currentViewModel) ?? SelectedMenuItem;
            }
        }

        private MenuItemModel? _selectedMenuItem;

        public MenuItemModel? SelectedMenuItem
        {
            get => _selectedMenuItem;
            set
            {
                // While an update applies, any change of selection is refused. Setting the current
                // value again still passes through to the check below.
                if (IsApplyingClientUpdate && _selectedMenuItem != value) return;
                if (_selectedMenuItem == value) return;
                // The header listener moves from the old item to the new one, so CurrentHeader
                // follows changes to the selected item's ViewHeader dependency property.
                if (_selectedMenuItem != null)
                    ViewHeaderDescriptor.RemoveValueChanged(_selectedMenuItem, OnSelectedMenuItemViewHeaderChanged);
                SetProperty(ref _selectedMenuItem, value);
                if (_selectedMenuItem == null)
                {
                    CurrentHeader = null;
                }
                else
                {
                    ViewHeaderDescriptor.AddValueChanged(_selectedMenuItem, OnSelectedMenuItemViewHeaderChanged);
                    CurrentHeader = _selectedMenuItem.ViewHeader;
                    CurrentViewModel = _selectedMenuItem.ViewModel;
                }
            }
        }

        /// <summary>
        /// One static descriptor serves every instance. It is the handle used to add and remove the
        /// ViewHeader listeners.
        /// </summary>
        private static readonly DependencyPropertyDescriptor ViewHeaderDescriptor =
            DependencyPropertyDescriptor.FromProperty(MenuItemModel.ViewHeaderProperty, typeof(MenuItemModel));

        private void OnSelectedMenuItemViewHeaderChanged(object sender, EventArgs e)
        {
            CurrentHeader = _selectedMenuItem?.ViewHeader;
        }

        /// <summary>
        /// True while any of the three pages is busy.
        /// </summary>
        public override bool IsBusy =>
            InstalledAppsVM!.IsBusy || BrowseAppsVM!.IsBusy || PortableAppsVM!.IsBusy;

        private RelayCommand? _showWindowCommand;

        /// <summary>
        /// The update-apply state is checked both in CanExecute and in the action itself, so a
        /// stale command state cannot show the window during an apply.
        /// </summary>
        public RelayCommand ShowWindowCommand => _showWindowCommand ??= new RelayCommand(
            () =>
            {
                if (IsApplyingClientUpdate) return;
                ShowMainWindow();
            },
            () => !IsApplyingClientUpdate && CanExecuteShowWindow());

        /// <summary>
        /// Shows the main window, restores it from minimized and activates it. A missing main
        /// window is logged with a fresh occurrence and returns false. The returned visibility
        /// becomes the acceptance result of the ACTIVATE and LOGIN_RETRY IPC messages.
        /// </summary>
        private bool ShowMainWindow()
        {
            var mainWindow = Application.Current?.MainWindow;
            if (mainWindow == null)
            {
                FailureOccurrence occurrence = FailureOccurrence.Start();
                OccurrenceLogger.TryLogOccurrence(
                    Logger,
                    occurrence,
                    LogLevel.Error,
                    QuickInstallerEventIds.NavigationFailure,
                    null,
                    "Cannot show the main window: MainWindow is null.");
                return false;
            }

            if (!mainWindow.IsVisible) mainWindow.Show();
            if (mainWindow.WindowState == WindowState.Minimized) mainWindow.WindowState = WindowState.Normal;
            if (!mainWindow.IsActive) mainWindow.Activate();

            // Win11-safe foregrounding when invoked from tray/IPC (not the already-foreground instance).
            mainWindow.Topmost = true;
            mainWindow.Topmost = false;

            return mainWindow.IsVisible;
        }

        private static bool CanExecuteShowWindow() => Application.Current?.MainWindow != null;

        private RelayCommand? _hideWindowCommand;

        /// <summary>
        /// Hiding keeps the application running. The exit command below closes the main window
        /// instead of calling Shutdown.
        /// </summary>
        public RelayCommand HideWindowCommand => _hideWindowCommand ??= new RelayCommand(
            () =>
            {
                if (!IsApplyingClientUpdate) Application.Current?.MainWindow?.Hide();
            }, () => !IsApplyingClientUpdate && Application.Current?.MainWindow != null);

        private RelayCommand? _exitApplicationCommand;

        public RelayCommand ExitApplicationCommand => _exitApplicationCommand ??= new RelayCommand(
            () =>
            {
                if (!IsApplyingClientUpdate) Application.Current?.MainWindow?.Close();
            }, () => !IsApplyingClientUpdate && Application.Current?.MainWindow != null);

        private string? _currentHeader;

        public string? CurrentHeader
        {
            get => _currentHeader;
            set => SetProperty(ref _currentHeader, value);
        }

        #endregion

        #region "User Account"

        #region "UserAccount"

        private string? _loggedInUserName;

        /// <summary>
        /// Set only by SetLoggedInUser. A null or blank value marks the user as signed out.
        /// </summary>
        public string? LoggedInUserName
        {
            get => _loggedInUserName;
            private set
            {
                SetProperty(ref _loggedInUserName, value);
            }
        }

        private Visibility _logInVisible = Visibility.Visible;

        /// <summary>
        /// A change to the login visibility also raises LogoutVisible and LoggedInUserName, because
        /// both depend on this value.
        /// </summary>
        public Visibility LogInVisible
        {
            get => _logInVisible;
            private set
            {
                if (SetProperty(ref _logInVisible, value))
                {
                    OnPropertyChanged(nameof(LogoutVisible));
                    OnPropertyChanged(nameof(LoggedInUserName));
                }
            }
        }

        /// <summary>
        /// Always the opposite of LogInVisible.
        /// </summary>
        public Visibility LogoutVisible =>
            _logInVisible == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Projects the composition-owned authenticated context onto view state without initiating authentication.
        /// </summary>
        private void SetLoggedInUser(UserContext? userContext)
        {
            // Runs on the UI thread because the service's Changed event may come from any thread.
            // A null context clears both the name and Settings.UserEmail. The login and logout
            // commands are then re-evaluated.
            WpfHelper.Invoke(() =>
            {
                LoggedInUserName = userContext?.UserName;
                Settings.UserEmail = userContext?.Email;
                LogInVisible = string.IsNullOrWhiteSpace(LoggedInUserName).ToVisibility();
                LogoutUser.NotifyCanExecuteChanged();
                LoginUser.NotifyCanExecuteChanged();
            });
        }

        #endregion

        #endregion

        private RelayCommand? _refreshViewCommand;

        /// <summary>
        /// Passes force = true, unlike the non-forced refresh that opening the browse page
        /// triggers.
        /// </summary>
        public RelayCommand RefreshViewCommand => _refreshViewCommand ??= new RelayCommand(
            () => OnRefreshView(true),
            () => !IsBusy && !IsApplyingClientUpdate);

        /// <summary>
        /// The installed page refreshes whenever its command allows it. The portable page refreshes
        /// only when forced. The browse page refreshes when forced or when not refreshed yet, so a
        /// non-forced call refreshes it only once. Every call also clears the start-minimized flag.
        /// </summary>
        private void OnRefreshView(bool force)
        {
            ViewSettings.AppStartNextMinimized = false;
            if (CurrentViewModel == InstalledAppsVM)
            {
                if (InstalledAppsVM!.RefreshViewCommand.CanExecute(null))
                    _ = InstalledAppsVM.RequestRefreshAsync(force);
            }
            else if (CurrentViewModel == PortableAppsVM)
            {
                if (force && PortableAppsVM!.RefreshViewCommand.CanExecute(null))
                    _ = PortableAppsVM.RequestRefreshAsync(force);
            }
            else if (CurrentViewModel == BrowseAppsVM)
            {
                if (force || !BrowseAppsVM!.IsViewRefreshed)
                    if (BrowseAppsVM!.RefreshViewCommand.CanExecute(null))
                        _ = BrowseAppsVM.RequestRefreshAsync(force);
            }
        }

        private RelayCommand? _checkForAppUpdateCommand;

        /// <summary>
        /// Runs a non-silent check, which goes to ManualAsync and raises the interactive events
        /// that show status and dialogs.
        /// </summary>
        public RelayCommand CheckForAppUpdateCommand =>
            _checkForAppUpdateCommand ??= new RelayCommand(
                async () => await CheckForAppUpdate(false),
                () => !IsApplyingClientUpdate && !InstalledAppsVM!.IsBusy && !BrowseAppsVM!.IsBusy &&
                      !PortableAppsVM!.IsBusy);

        private RelayCommand? _checkUpdatesCommand;

        public RelayCommand CheckUpdatesCommand =>
            _checkUpdatesCommand ??= new RelayCommand(async () => await CheckAllUpdatesAsync(),
                () => !IsBusy && !IsApplyingClientUpdate);

        /// <summary>
        /// Polls once per second on the thread pool for as long as any page is busy. It then runs
        /// each list's check command, provided that list's command allows it.
        /// </summary>
        private async Task CheckAllUpdatesAsync()
        {
            await Task.Run(async () =>
            {
                while (IsBusy)
                    await Task.Delay(1000);

                if (InstalledAppsVM!.CheckUpdatesCommand.CanExecute(null))
                    InstalledAppsVM!.CheckUpdatesCommand.Execute(null);

                if (PortableAppsVM!.CheckUpdatesCommand.CanExecute(null))
                    PortableAppsVM!.CheckUpdatesCommand.Execute(null);
            });
        }

        private bool _isAppMenuOpen;

        /// <summary>
        /// The three commands are refreshed only when the menu opens, so their availability is
        /// current at the moment it is shown.
        /// </summary>
        public bool IsAppMenuOpen
        {
            get => _isAppMenuOpen;
            set
            {
                SetProperty(ref _isAppMenuOpen, value);
                if (_isAppMenuOpen)
                {
                    CheckForAppUpdateCommand.NotifyCanExecuteChanged();
                    OpenWindowCommand.NotifyCanExecuteChanged();
                    OpenInternetCommand.NotifyCanExecuteChanged();
                }
            }
        }

        private RelayCommand? _openAppMenuCommand;

        public RelayCommand OpenAppMenuCommand => _openAppMenuCommand ??= new RelayCommand(
            () => { IsAppMenuOpen = true; },
            () => !IsApplyingClientUpdate && !IsAppMenuOpen && !IsWindowOpen);

        private AboutViewModel? _aboutVM;

        public AboutViewModel AboutVM => _aboutVM ??= new AboutViewModel(Logger, Settings, StatusPresenter);

        private RelayCommand<string?>? _openWindowCommand;

        /// <summary>
        /// While pages are busy, only the feedback and settings windows may be opened.
        /// </summary>
        public RelayCommand<string?> OpenWindowCommand =>
            _openWindowCommand ??= new RelayCommand<string?>(
                async (string? name) => await OpenWindow(name),
                (string? name) => !IsApplyingClientUpdate && !IsWindowOpen && (!IsBusy || name == "FeedbackView" || name == "SettingsView"));

        private RelayCommand? _openRestartWindowsCommand;

        /// <summary>
        /// Works as a toggle. When a restart on close is already set, it is cancelled and reported
        /// in the status bar with a new occurrence id, and no dialog opens. Otherwise the restart
        /// dialog opens.
        /// </summary>
        public RelayCommand OpenRestartWindowsCommand => _openRestartWindowsCommand ??= new RelayCommand(
            async () =>
            {
                if (Settings.RestartWindowsOnAppClose)
                {
                    Settings.RestartWindowsOnAppClose = false;
                    FailureOccurrence occurrence = FailureOccurrence.Start();
                    PublishStatus(StatusFieldChange.Set(Loc.Get("MainWindow.RestartCancelled")), StatusFieldChange.Preserve,
                        StatusPresentationTone.Information,
                        StatusPresentationLifetime.After(TimeSpan.FromMilliseconds(RefreshTimeout)),
                        occurrenceId: occurrence.Id);
                    OccurrenceLogger.TryLogOccurrence(
                        Logger,
                        occurrence,
                        LogLevel.Information,
                        QuickInstallerEventIds.StatusOccurrence,
                        null,
                        "Restart cancelled.");
                    return;
                }

                await OpenWindow("RestartWindowsView");
            }, () => true);

        private RestartWindowsViewModel? _restartWindowsVM;
        public RestartWindowsViewModel RestartWindowsVM => _restartWindowsVM ??= new RestartWindowsViewModel(this);

        private bool _isWindowOpen;

        /// <summary>
        /// Raises the command refreshes on every set, even when the value does not change.
        /// </summary>
        public bool IsWindowOpen
        {
            get => _isWindowOpen;
            set
            {
                SetProperty(ref _isWindowOpen, value);
                OpenWindowCommand.NotifyCanExecuteChanged();
                OpenAppMenuCommand.NotifyCanExecuteChanged();
                OpenSettingsWorkspaceCommand.NotifyCanExecuteChanged();
            }
        }

        /// <summary>
        /// "SettingsView" opens the settings workspace, not a dialog, and leaves IsWindowOpen
        /// unchanged. For the other names, the flag stays true while the dialog is shown and is
        /// reset in finally. An unknown name only toggles the flag.
        /// </summary>
        private async Task OpenWindow(string? name)
        {
            if (IsApplyingClientUpdate) return;
            if (name == "SettingsView")
            {
                OpenSettingsWorkspace();
                return;
            }

            IsAppMenuOpen = false;
            IsWindowOpen = true;
            try
            {
                switch (name)
                {
                    case "FeedbackView":
                        // The feedback view model gets the current page, or this view model, as
                        // context. The closing callback shows a confirmation only after a
                        // successful submission.
                        var feedbackVM = new FeedbackViewModel(CurrentViewModel ?? this, Logger, Settings);
                        await DialogHost.Show(feedbackVM, "DialogRoot", (sender, args) =>
                        {
                            if (feedbackVM.IsSubmitted)
                                feedbackVM.SubmittedMessage.ShowInfoBox(Loc.Get("FeedbackView.Title"));
                        });
                        break;
                    case "AboutView":
                        await DialogHost.Show(AboutVM, "DialogRoot");
                        break;
                    case "RestartWindowsView":
                        await DialogHost.Show(RestartWindowsVM, "DialogRoot");
                        break;
                }
            }
            finally
            {
                IsWindowOpen = false;
            }
        }

        /// <summary>
        /// silent = true takes the timer path and false takes the manual path. Without a
        /// client-update service, this does nothing.
        /// </summary>
        private async Task CheckForAppUpdate(bool silent)
        {
            if (_clientUpdate == null) return;
            if (silent)
            {
                await _clientUpdate.TimerTickAsync(CancellationToken.None);
            }
            else
            {
                await _clientUpdate.ManualAsync(CancellationToken.None);
            }
        }

        private void ClientUpdateOnStaged(object? sender, string version)
        {
            // The staged-update handlers may run off the UI thread, so the presentation goes
            // through DispatchClientUpdatePresentation.
            DispatchClientUpdatePresentation(() => PresentStagedClientUpdate(version));
        }

        private void PresentStagedClientUpdate(string version)
        {
            SetApplicationUpdateAvailable(version);
            PublishStatus(StatusFieldChange.Set(Loc.Get("ClientUpdate.StagedMessage", version ?? string.Empty)),
                StatusFieldChange.Clear);
        }

        /// <summary>
        /// Unlike a background staging, this also asks the user. Accepting the dialog restarts into
        /// the update, and a failing dialog is only logged.
        /// </summary>
        private void ClientUpdateOnInteractiveStaged(object? sender, string version)
        {
            DispatchClientUpdatePresentation(() => PresentInteractiveStagedClientUpdateAsync(version));
        }

        private async Task PresentInteractiveStagedClientUpdateAsync(string version)
        {
            SetApplicationUpdateAvailable(version);
            PublishStatus(StatusFieldChange.Set(Loc.Get("ClientUpdate.StagedMessage", version ?? string.Empty)),
                StatusFieldChange.Clear);
            try
            {
                if (await _clientUpdateAvailableDialog.ShowAsync(version ?? string.Empty, CancellationToken.None))
                {
                    await RestartToApplicationUpdateAsync();
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Presenting the available client-update dialog failed.");
            }
        }

        /// <summary>
        /// The version is always recorded. The state moves to Available only when no apply is
        /// running, so an apply in progress keeps its Applying state.
        /// </summary>
        private void SetApplicationUpdateAvailable(string version)
        {
            ApplicationUpdateVersion = version;
            if (!IsApplyingClientUpdate)
            {
                SetClientUpdatePresentationState(ClientUpdatePresentationState.Available);
            }
        }

        /// <summary>
        /// Example: with a staged update but the installed list busy uninstalling, the restart
        /// stays disabled until that finishes.
        /// </summary>
        private bool CanRestartToApplicationUpdate() =>
            _clientUpdate != null && IsApplicationUpdateAvailable && !IsAppMutationInProgress;

        /// <summary>
        /// A null page view model does not match either property pattern, so it counts as not
        /// mutating.
        /// </summary>
        private bool IsAppMutationInProgress =>
            (InstalledAppsVM is
                {
                    IsApplyingUpdates: true
                }
                or
                {
                    IsUninstalling: true
                }) ||
            (PortableAppsVM is
                {
                    IsApplyingUpdates: true
                }
                or
                {
                    IsUninstalling: true
                }) ||
            BrowseAppsVM is { IsApplyingUpdates: true };

        /// <summary>
        /// Sets Applying before awaiting the restart. A failure is logged and sent down the
        /// interactive-failure path, which shows status and the recovery dialog. If the state is
        /// still Applying afterwards, finally sets it back to Available.
        /// </summary>
        private async Task RestartToApplicationUpdateAsync()
        {
            if (!CanRestartToApplicationUpdate()) return;
            SetClientUpdatePresentationState(ClientUpdatePresentationState.Applying);
            try
            {
                await _clientUpdate!.RestartToUpdateAsync([], CancellationToken.None);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Starting the staged client update failed.");
                ClientUpdateOnInteractiveFailure(this, EventArgs.Empty);
            }
            finally
            {
                if (IsApplyingClientUpdate)
                {
                    SetClientUpdatePresentationState(ClientUpdatePresentationState.Available);
                }
            }
        }

        private void ClientUpdateOnInteractiveCheckStarted(object? sender, EventArgs e)
        {
            DispatchClientUpdatePresentation(PresentInteractiveClientUpdateCheckStarted);
        }

        private void PresentInteractiveClientUpdateCheckStarted()
        {
            PublishStatus(StatusFieldChange.Set(Loc.Get("MainWindow.CheckingForAppUpdate")), StatusFieldChange.Clear);
        }

        private void ClientUpdateOnInteractiveNoUpdate(object? sender, EventArgs e)
        {
            DispatchClientUpdatePresentation(PresentInteractiveClientUpdateNoUpdate);
        }

        private void PresentInteractiveClientUpdateNoUpdate()
        {
            PublishStatus(StatusFieldChange.Set(Loc.Get("MainWindow.UpToDate")), StatusFieldChange.Clear);
        }

        /// <summary>
        /// Goes through the dispatcher like the other client-update handlers.
        /// RestartToApplicationUpdateAsync also calls it directly.
        /// </summary>
        private void ClientUpdateOnInteractiveFailure(object? sender, EventArgs e)
        {
            DispatchClientUpdatePresentation(PresentInteractiveClientUpdateFailure);
        }

        /// <summary>
        /// Restores the state, shows an error status and asks for recovery. Example: Retry runs
        /// ManualAsync, which fails and raises this handler while the depth is 1. The pending flag
        /// is set, and when Retry returns, the finally block of the dialog method shows the dialog
        /// again.
        /// </summary>
        private void PresentInteractiveClientUpdateFailure()
        {
            RestoreStagedClientUpdateAvailability();
            PublishStatus(StatusFieldChange.Set(Loc.Get("ClientUpdate.Failed")), StatusFieldChange.Clear,
                StatusPresentationTone.Error);
            if (Volatile.Read(in _clientUpdateRecoveryActionDepth) > 0)
            {
                Interlocked.Exchange(ref _clientUpdateRecoveryDialogPending, 1);
            }
            else _ = ShowClientUpdateRecoveryDialogAsync();
        }

        /// <summary>
        /// CompareExchange lets only one caller show the dialog. A caller that loses records a
        /// pending request. Retry and Repair run inside the depth counter, so failures they raise
        /// wait for this dialog's finally block.
        /// </summary>
        private async Task ShowClientUpdateRecoveryDialogAsync()
        {
            if (Interlocked.CompareExchange(ref _clientUpdateRecoveryDialogVisible, 1, 0) != 0)
            {
                Interlocked.Exchange(ref _clientUpdateRecoveryDialogPending, 1);
                return;
            }

            try
            {
                var choice = await _clientUpdateRecoveryDialog.ShowAsync(CancellationToken.None);
                if (choice == ClientUpdateRecoveryChoice.Retry)
                {
                    await RunClientUpdateRecoveryActionAsync(() => _clientUpdate?.ManualAsync(CancellationToken.None) ?? Task.CompletedTask);
                }
                else if (choice == ClientUpdateRecoveryChoice.Repair)
                {
                    await RunClientUpdateRecoveryActionAsync(() => _clientUpdate?.RepairAsync(CancellationToken.None) ?? Task.CompletedTask);
                }
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Presenting client-update recovery failed.");
            }
            finally
            {
                Interlocked.Exchange(ref _clientUpdateRecoveryDialogVisible, 0);
                if (Interlocked.Exchange(ref _clientUpdateRecoveryDialogPending, 0) != 0)
                {
                    _ = ShowClientUpdateRecoveryDialogAsync();
                }
            }
        }

        private void ClientUpdateOnApplyStarting(object? sender, EventArgs e)
        {
            DispatchClientUpdatePresentation(PresentClientUpdateApplyStarting);
        }

        /// <summary>
        /// Portable builds get a different status message from installed builds.
        /// </summary>
        private void PresentClientUpdateApplyStarting()
        {
            SetClientUpdatePresentationState(ClientUpdatePresentationState.Applying);
            PublishStatus(
                StatusFieldChange.Set(Loc.Get(
                    ClientBuildIdentity.IsPortable ? "ClientUpdate.DoNotRemoveDrive" : "ClientUpdate.Updating")),
                StatusFieldChange.Clear);
        }

        private void ClientUpdateOnApplyCompleted(object? sender, ClientUpdateApplyCompletedEventArgs e)
        {
            DispatchClientUpdatePresentation(() => PresentClientUpdateApplyCompleted(e));
        }

        /// <summary>
        /// Completions that arrive when no apply is in progress are ignored. NoUpdate and Applied
        /// clear the availability. AcceptanceRequired restores it without a dialog. Any other
        /// outcome also restores it and asks for the recovery dialog.
        /// </summary>
        private void PresentClientUpdateApplyCompleted(ClientUpdateApplyCompletedEventArgs e)
        {
            if (!IsApplyingClientUpdate) return;
            if (e.Outcome is ClientUpdateCoordinatorOutcome.NoUpdate or ClientUpdateCoordinatorOutcome.Applied)
            {
                SetClientUpdatePresentationState(ClientUpdatePresentationState.Unavailable);
                return;
            }

            RestoreStagedClientUpdateAvailability();
            if (e.Outcome == ClientUpdateCoordinatorOutcome.AcceptanceRequired)
            {
                return;
            }

            RequestClientUpdateRecoveryDialog();
        }

        /// <summary>
        /// The dialog is deferred when a recovery action is running or a dialog is already visible.
        /// Otherwise it is shown now.
        /// </summary>
        private void RequestClientUpdateRecoveryDialog()
        {
            if (Volatile.Read(in _clientUpdateRecoveryActionDepth) > 0
                || Volatile.Read(in _clientUpdateRecoveryDialogVisible) != 0)
            {
                Interlocked.Exchange(ref _clientUpdateRecoveryDialogPending, 1);
            }
            else _ = ShowClientUpdateRecoveryDialogAsync();
        }

        /// <summary>
        /// Returns to Available only when a staged version is known, and to Unavailable otherwise.
        /// </summary>
        private void RestoreStagedClientUpdateAvailability() => SetClientUpdatePresentationState(
            ApplicationUpdateVersion == null ? ClientUpdatePresentationState.Unavailable : ClientUpdatePresentationState.Available);

        /// <summary>
        /// Runs inline when there is no dispatcher or the caller is already on the UI thread.
        /// Otherwise the presentation is queued, and after dispatcher shutdown has started it is
        /// dropped. A lambda that wraps an async method is converted to Action, so the returned
        /// task is discarded.
        /// </summary>
        private void DispatchClientUpdatePresentation(Action presentation)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess()) presentation();
            else if (!dispatcher.HasShutdownStarted) dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, presentation);
        }

        /// <summary>
        /// Does nothing when the state is unchanged. Every command gated on IsApplyingClientUpdate
        /// or IsApplicationUpdateAvailable is re-evaluated here. Entering Applying also closes the
        /// app menu.
        /// </summary>
        private void SetClientUpdatePresentationState(ClientUpdatePresentationState state)
        {
            if (_clientUpdatePresentationState == state) return;
            _clientUpdatePresentationState = state;
            OnPropertyChanged(nameof(IsApplicationUpdateAvailable));
            OnPropertyChanged(nameof(IsApplyingClientUpdate));
            RestartToApplicationUpdateCommand.NotifyCanExecuteChanged();
            OpenSettingsWorkspaceCommand.NotifyCanExecuteChanged();
            CloseSettingsWorkspaceCommand.NotifyCanExecuteChanged();
            RefreshViewCommand.NotifyCanExecuteChanged();
            CheckForAppUpdateCommand.NotifyCanExecuteChanged();
            CheckUpdatesCommand.NotifyCanExecuteChanged();
            OpenAppMenuCommand.NotifyCanExecuteChanged();
            OpenWindowCommand.NotifyCanExecuteChanged();
            LoginUser.NotifyCanExecuteChanged();
            LogoutUser.NotifyCanExecuteChanged();
            ShowWindowCommand.NotifyCanExecuteChanged();
            HideWindowCommand.NotifyCanExecuteChanged();
            ExitApplicationCommand.NotifyCanExecuteChanged();
            if (state == ClientUpdatePresentationState.Applying)
            {
                IsAppMenuOpen = false;
            }
        }

        /// <summary>
        /// A null outcome throws before anything is dispatched. Status is shown only when the
        /// outcome has items, and the tone is Warning if any item failed. The updated-applications
        /// notification depends on the setting, while new failures are always published.
        /// </summary>
        public void PresentAutomaticUpdateRun(AutomaticUpdateRunOutcome outcome)
        {
            ArgumentNullException.ThrowIfNull(outcome);
            WpfHelper.Invoke(() =>
            {
                if (outcome.Items.Count > 0)
                {
                    string detail = AutomaticUpdateRunText.StatusDetail(outcome.Items);
                    PublishStatus(
                        StatusFieldChange.Set(AutomaticUpdateRunText.StatusSummary(outcome.Items)),
                        string.IsNullOrEmpty(detail) ? StatusFieldChange.Clear : StatusFieldChange.Set(detail),
                        outcome.Items.Any(item => item.Outcome == AutomaticUpdateRunItemOutcome.Failed)
                            ? StatusPresentationTone.Warning
                            : StatusPresentationTone.Information);
                }

                if (Settings.NotifyAfterAutomaticUpdates)
                {
                    PublishApplicationsUpdatedNotification(
                        outcome.Items.Count(item => item.Outcome == AutomaticUpdateRunItemOutcome.Updated));
                }

                // New failures are notified regardless of the completion-notification setting.
                if (outcome.NewFailures.Count > 0)
                {
                    // No action id is attached, so the router handlers registered in this class do
                    // not respond to this notification.
                    _ = PublishNotificationAsync(new NotificationEvent(
                        _automaticUpdateFailuresNotificationId,
                        AutomaticUpdateFailuresNotificationKey,
                        ProductName,
                        AutomaticUpdateRunText.FailureNotification(outcome.NewFailures),
                        NotificationSeverity.Warning,
                        TimeSpan.FromHours(24)));
                }
            });
        }

        /// <summary>
        /// Nothing is published for zero updates or while a full-screen app is in the foreground.
        /// Otherwise the flag is set that makes the ShowUpdatedApplications action relevant again.
        /// </summary>
        private void PublishApplicationsUpdatedNotification(int appsUpdated)
        {
            if (appsUpdated == 0 || ScreenRepository.IsForegroundFullScreen()) return;
            _updatedApplicationsNotificationRelevant = true;
            _ = PublishNotificationAsync(new NotificationEvent(
                _updatedNotificationId,
                UpdatedApplicationsNotificationKey,
                ProductName,
                Loc.Get("Notifications.ApplicationsUpdatedFormat", appsUpdated),
                NotificationSeverity.Information,
                TimeSpan.FromHours(24),
                NotificationActionId.ShowUpdatedApplications));
        }

        /// <summary>
        /// Set and cleared inside the background run started by HandleAutoInstallUpdates, and
        /// checked at its start.
        /// </summary>
        public bool IsAutoUpdating { get; private set; }

        private bool _updatedApplicationsNotificationRelevant;

        /// <summary>
        /// Needs the CHECKAPPUPDATES key and at least one of INSTALLED or PORTABLE. Example:
        /// CHECKAPPUPDATES with PORTABLE runs only the portable updates. Returning true means the
        /// background run was queued, not that anything was updated.
        /// </summary>
        public bool HandleAutoInstallUpdates(IDictionary<string, string> arguments)
        {
            if (IsAutoUpdating)
            {
                OccurrenceLogger.TryLogOccurrence(
                    Logger,
                    FailureOccurrence.Start(),
                    LogLevel.Warning,
                    QuickInstallerEventIds.SelfUpdate,
                    null,
                    "Auto-updating already active.");
                return false;
            }

            var checkAppUpdates = arguments.ContainsKey("CHECKAPPUPDATES");
            if (!checkAppUpdates) return false;

            var isInstallApps = arguments.ContainsKey("INSTALLED");
            var isPortableApps = arguments.ContainsKey("PORTABLE");
            if (!isInstallApps && !isPortableApps) return false;

            _ = Task.Run(async () =>
            {
                IsAutoUpdating = true;
                int appsUpdated = 0;
                try
                {
                    if (isInstallApps)
                    {
                        var appsUpdatedInConfig = await InstalledAppsVM!.AutoInstallUpdates();
                        appsUpdated = appsUpdatedInConfig;
                    }

                    if (isPortableApps)
                    {
                        var appsUpdatedInConfig = appsUpdated + await PortableAppsVM!.AutoInstallUpdates();
                        appsUpdated = appsUpdatedInConfig;
                    }

                    WpfHelper.Invoke(() =>
                    {
                        // Whether to close depends on the process's startup arguments, not on the
                        // IPC arguments passed in. After the run, the app shuts down unless the
                        // main window is visible and not minimized.
                        var closeAfterCheck =
                            AppStartupInfo.ArgumentsDictionary.ContainsKey("CHECKAPPUPDATES");
                        var mainWindow = Application.Current?.MainWindow;
                        if ((isInstallApps || isPortableApps) && closeAfterCheck)
                        {
                            var windowAlreadyPresented =
                                mainWindow is { IsVisible: true, WindowState: not WindowState.Minimized };
                            if (!windowAlreadyPresented)
                            {
                                Application.Current?.Shutdown();
                                return;
                            }
                        }
                        // A window that is already presented stays open, and the count of updated
                        // applications is offered as a notification.
                        if (mainWindow == null) return;
                        PublishApplicationsUpdatedNotification(appsUpdated);
                    });
                }
                catch (Exception ex)
                {
                    // On failure, the status bar and log get a shared occurrence id. Under the
                    // same close condition as the success path, the application shuts down with
                    // exit code 1.
                    FailureOccurrence occurrence = FailureOccurrence.For(ex);
                    PublishStatus(
                        StatusFieldChange.Set(Loc.Get("Common.ErrorOccured")),
                        StatusFieldChange.Preserve,
                        StatusPresentationTone.Error,
                        occurrenceId: occurrence.Id);
                    OccurrenceLogger.TryLogOccurrence(
                        Logger,
                        occurrence,
                        LogLevel.Error,
                        QuickInstallerEventIds.SelfUpdate,
                        ex,
                        "Automatically installing application updates failed.");
                    WpfHelper.Invoke(() =>
                    {
                        var mainWindow = Application.Current?.MainWindow;
                        var closeAfterCheck =
                            AppStartupInfo.ArgumentsDictionary.ContainsKey("CHECKAPPUPDATES");
                        if (closeAfterCheck &&
                            (mainWindow is not { IsVisible: true } || mainWindow.WindowState == WindowState.Minimized))
                        {
                            Application.Current?.Shutdown(1);
                            return;
                        }
                    });
                }
                finally
                {
                    IsAutoUpdating = false;
                }
            });
            return true;
        }

        /// <summary>
        /// Splits on single spaces before converting to arguments, so a value that contains spaces
        /// becomes several tokens. Any exception is reported, a sound plays, and false is returned.
        /// </summary>
        private bool GotTextAction(string text)
        {
            try
            {
                var arguments = text.Split(' ').GetCommandLineArgs();
                return HandleAutoInstallUpdates(arguments);
            }
            catch (Exception ex)
            {
                FailureOccurrence occurrence = FailureOccurrence.For(ex);
                PublishStatus(
                    StatusFieldChange.Set(Loc.Get("Common.ErrorOccured")),
                    StatusFieldChange.Preserve,
                    StatusPresentationTone.Error,
                    occurrenceId: occurrence.Id);
                OccurrenceLogger.TryLogOccurrence(
                    Logger,
                    occurrence,
                    LogLevel.Error,
                    QuickInstallerEventIds.IpcFailure,
                    ex,
                    "Handling a single-instance IPC message failed.");
                SystemSounds.Hand.Play();
                ShowErrorIfTimeout(ex);
                return false;
            }
        }

        /// <summary>
        /// A null failure throws. Otherwise the reporter's acceptance result is returned.
        /// </summary>
        public bool TryQueueDiagnostic(FailureContext failure)
        {
            ArgumentNullException.ThrowIfNull(failure);
            return _failureReporter.TryQueue(failure);
        }

        /// <summary>
        /// A critical error the application shows to the user: logged and queued as a diagnostic
        /// of the product.
        /// </summary>
        public void LogExceptionToServer(Exception exception)
        {
            // The context is marked as an unexpected product failure. It is logged at Critical and
            // then queued, and whether the queue accepted it is not reported back.
            var failure = FailureContext.QuickInstaller(FailureOccurrence.For(exception), exception, true,
                FailureExpectation.UnexpectedProductFailure);
            LogMainFailure(exception, LogLevel.Critical, QuickInstallerEventIds.UnexpectedProductFailure,
                "Critical application error.");
            TryQueueDiagnostic(failure);
        }

        private RelayCommand? _logoutUser;

        /// <summary>
        /// Asks for confirmation first. The view is cleared before the service call, so the UI
        /// shows signed out even when LogoutAsync throws. The failure is then reported with status,
        /// log, sound and ShowErrorIfTimeout.
        /// </summary>
        public RelayCommand LogoutUser => _logoutUser ??= new RelayCommand(
            async () =>
            {
                if (!Loc.Get("MainWindow.ConfirmLogout").ShowYesNoBox(Loc.Get("MainWindow.Logout"), MessageBoxImage.Question))
                {
                    return;
                }

                try
                {
                    SetLoggedInUser(null);
                    await _userContextService.LogoutAsync(CancellationToken.None);
                }
                catch (Exception ex)
                {
                    FailureOccurrence occurrence = FailureOccurrence.For(ex);
                    PublishStatus(
                        StatusFieldChange.Set(Loc.Get("Common.ErrorOccured")),
                        StatusFieldChange.Preserve,
                        StatusPresentationTone.Error,
                        occurrenceId: occurrence.Id);
                    OccurrenceLogger.TryLogOccurrence(
                        Logger,
                        occurrence,
                        LogLevel.Error,
                        QuickInstallerEventIds.AuthenticationFailure,
                        ex,
                        "Logging out the current user failed.");
                    SystemSounds.Hand.Play();
                    ShowErrorIfTimeout(ex);
                }
            }, () => !IsApplyingClientUpdate);

        private RelayCommand? _loginUser;
        private readonly IPrivilegedLaunchOwnerRequestHandler? _privilegedLaunchOwnerRequestHandler;
        private readonly ISingleInstanceIpc _instanceIpc;

        /// <summary>
        /// This command does not set the user name itself. A successful sign-in reaches the view
        /// through the service's Changed event and SetLoggedInUser. It needs an existing main
        /// window.
        /// </summary>
        public RelayCommand LoginUser => _loginUser ??= new RelayCommand(
            async () =>
            {
                try
                {
                    await _userContextService.EnsureAuthenticatedAsync(CancellationToken.None);
                }
                catch (Exception ex)
                {
                    FailureOccurrence occurrence = FailureOccurrence.For(ex);
                    PublishStatus(
                        StatusFieldChange.Set(Loc.Get("Common.ErrorOccured")),
                        StatusFieldChange.Preserve,
                        StatusPresentationTone.Error,
                        occurrenceId: occurrence.Id);
                    OccurrenceLogger.TryLogOccurrence(
                        Logger,
                        occurrence,
                        LogLevel.Error,
                        QuickInstallerEventIds.AuthenticationFailure,
                        ex,
                        "Authenticating the current user failed.");
                    SystemSounds.Hand.Play();
                    ShowErrorIfTimeout(ex);
                }
            }, () => !IsApplyingClientUpdate && Application.Current?.MainWindow != null);

        /// <summary>
        /// Detaches the handlers attached in the constructor and disposes the three timers. It also
        /// disposes the release-notes coordinator if that coordinator is disposable.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (Application.Current != null) Application.Current.Exit -= Application_Exit;
            _instanceIpc.MessageReceived -= OnInstanceMessageReceived;
            SettingsVM.SettingsHasEvent -= AppSettingsOnSettingsHasEvent;
            SettingsVM.OnDeleteCache -= SettingsVMOnOnDeleteCache;
            _userContextService.Changed -= UserContextService_Changed;
            if (_clientUpdate != null)
            {
                _clientUpdate.UpdateStaged -= ClientUpdateOnStaged;
                _clientUpdate.InteractiveUpdateStaged -= ClientUpdateOnInteractiveStaged;
                _clientUpdate.InteractiveCheckStarted -= ClientUpdateOnInteractiveCheckStarted;
                _clientUpdate.InteractiveNoUpdate -= ClientUpdateOnInteractiveNoUpdate;
                _clientUpdate.InteractiveFailure -= ClientUpdateOnInteractiveFailure;
                _clientUpdate.ApplyStarting -= ClientUpdateOnApplyStarting;
                _clientUpdate.ApplyCompleted -= ClientUpdateOnApplyCompleted;
            }
            Messenger.UnregisterAll(this);
            _initialAppUpdateCheckTimer?.Dispose();
            _initialAppUpdateCheckTimer = null;
            _clientUpdateTimer?.Dispose();
            _clientUpdateTimer = null;
            _startupStateTimer?.Dispose();
            _startupStateTimer = null;
            (_releaseNotesPresentationCoordinator as IDisposable)?.Dispose();
            // The announcement source is taken with Interlocked.Exchange and only cancelled here.
            // The continuation in OnUpdatesAvailable disposes it once the task ends.
            var cancellation = Interlocked.Exchange(ref _onUpdatesAvailableCancellation, null);
            cancellation?.Cancel();
            GC.SuppressFinalize(this);
        }
    }
}
