/*
 * Starts, guards and shuts down the desktop client. The constructor reads the command line first.
 * An uninstall or task-configuration run does its work and exits. A second copy forwards its
 * arguments to the running copy's message window and exits. A first copy may show a splash.
 * OnStartup then takes the ViewModelLocator resource, shows the main window and wires scheduled
 * runs, both its own and those forwarded by later copies. IsAppShutdownStarted is the shared flag
 * that makes OnStartup and OnExit return early and stops ShowCriticalAppError's dialog; every
 * early-exit and error path sets it before shutting down.
 */
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using ZalnoRia.Core;
using ZalnoRia.Core.Windows.Configuration;
using ZalnoRia.Core.WPF.Helpers;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.Logging;
using FENDANIA.App.Models;
using FENDANIA.App.Properties;
using FENDANIA.App.UI;
using FENDANIA.App.UI.Logging;
using FENDANIA.App.UI.Services;
using FENDANIA.App.UI.ViewModels;
using FENDANIA.Models.Shared;
using Application = System.Windows.Application;
using TraceConfiguration = ZalnoRia.Core.Windows.Configuration.TraceConfiguration;

namespace FENDANIA.App;

public sealed partial class App : Application, IDisposable
{
    #region props

    /// <summary>
    /// Serializes OnDispatcherUnhandledException so that two dispatcher errors can't both pass the
    /// _handlesException check.
    /// </summary>
    private static readonly object LockObject = new();
    /// <summary>
    /// Set once the first dispatcher exception is processed; every later one is only marked handled
    /// and ignored.
    /// </summary>
    private static bool _handlesException = false;
    /// <summary>
    /// Set in OnStartup from the Locator resource. Until then, Logger and Settings fall back to
    /// defaults or null, and LogExceptionToServer does nothing.
    /// </summary>
    private static ViewModelLocator? _vmLocator;
    private static Microsoft.Extensions.Logging.ILogger<App>? _logger;

    /// <summary>
    /// A non-null result is cached. A null from GetAppLogger is not kept, so the next access tries
    /// again. OnStartup clears the cache so the logger is rebuilt from the settings factory.
    /// </summary>
    public static Microsoft.Extensions.Logging.ILogger<App>? Logger =>
        _logger ??= GetAppLogger();

    /// <summary>
    /// Uses the SettingsVM's logger factory once the locator is set, otherwise the shared LogHelper
    /// factory. Any failure yields null, which is why every caller uses Logger?.
    /// </summary>
    private static Microsoft.Extensions.Logging.ILogger<App>? GetAppLogger()
    {
        try
        {
            if (_vmLocator?.SettingsVM is not null)
            {
                return _vmLocator?.SettingsVM.LoggerFactory
                    .CreateLogger<App>();
            }

            return LogHelper.LoggerFactory
                .CreateLogger<App>();
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static FENDANIA.App.Models.SettingsModel? _settings;

    /// <summary>
    /// Cached on the first non-null read; before OnStartup sets the locator it returns null and
    /// caches nothing.
    /// </summary>
    public static FENDANIA.App.Models.SettingsModel? Settings =>
        _settings ??= _vmLocator?.SettingsVM?.Settings;

    public static bool IsAppShutdownStarted { get; set; }
    /// <summary>
    /// Key of the ViewModelLocator resource that OnStartup looks up; if the resource is missing,
    /// OnStartup throws and the app shuts down.
    /// </summary>
    private const string LOCATOR = "Locator";

    /// <summary>
    /// Stays null for uninstall and task-configuration runs, which return before it is made;
    /// Dispose allows for that.
    /// </summary>
    private readonly SingleProgramInstance? _instance;
    private bool _startMinimized;
    private readonly bool _isInstallUpdates;
    /// <summary>
    /// Set when this copy was started for a scheduled run; it also suppresses the splash and makes
    /// the window start minimized.
    /// </summary>
    private readonly ScheduledClientInvocation? _scheduledInvocation;
    /// <summary>
    /// Made on the first scheduled run and reused by later ones, so forwarded runs share one
    /// session.
    /// </summary>
    private ScheduledClientSession? _scheduledSession;
    private ScheduledClientLifetime? _scheduledLifetime;
    private Views.SplashWindow? _splash;
    private Views.MainWindow? _mainWindow;
    #endregion props

    #region constructors

    /// <summary>
    /// The checks run in this order: uninstall, task configuration, then second copy. Each of these
    /// sets IsAppShutdownStarted and SkipSaveSettings, requests shutdown and returns before the
    /// splash step.
    /// </summary>
    public App()
    {
        try
        {
            Current.DispatcherUnhandledException += OnDispatcherUnhandledException;
            DispatcherUnhandledException += OnDispatcherUnhandledException;

            // Errors on other threads reach the same dialog; an exception object that isn't an
            // Exception is ignored.
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                if (args.ExceptionObject is Exception e)
                {
                    ShowCriticalAppError(e);
                }
            };

            Logger?.LogInformation("App init");

            Syncfusion.Licensing.SyncfusionLicenseProvider.RegisterLicense(
                "YOUR-SYNCFUSION-LICENSE-KEY");

            if (AppStartupInfo.ArgumentsDictionary.ContainsKey("UNINSTALL"))
            {
                TraceConfiguration.Register(); //Trace debug messages
                Logger?.LogInformation("App /UNINSTALL");
                // OnStartup and OnExit return early, as for a second copy: no window is shown.
                IsAppShutdownStarted = true;
                MainViewModel.SkipSaveSettings = true;
                Current.Shutdown();

                //Delete existing tasks on uninstall
                try
                {
                    // Task removal runs after Shutdown has been requested. A failure here is only
                    // logged, because ShowCriticalAppError returns before its dialog once
                    // IsAppShutdownStarted is set.
                    ApplicationTask.DeleteAppTaskFolder();
                    Logger?.LogInformation("/UNINSTALL: App tasks deleted");
                }
                catch (Exception e)
                {
                    ShowCriticalAppError(e);
                }

                return;
            }

            // The elevated copy ElevatedAutomaticUpdateTaskConfigurator starts: it sets the tasks
            // and exits with the result, beside the running copy and without a window.
            if (AppStartupInfo.Arguments.FirstOrDefault() == "--configure-update-task")
            {
                IsAppShutdownStarted = true;
                MainViewModel.SkipSaveSettings = true;
                // ConfigureUpdateTask's result, 0 or 1, becomes the process exit code.
                Current.Shutdown(ConfigureUpdateTask(AppStartupInfo.Arguments));
                return;
            }

            _isInstallUpdates = AppStartupInfo.ArgumentsDictionary.ContainsKey("UPDATE");
            // Leaves _scheduledInvocation null when the arguments describe no scheduled run.
            ScheduledClientInvocation.TryParseArguments(AppStartupInfo.Arguments, out _scheduledInvocation);
            _instance = new ZalnoRia.Core.Windows.Configuration.SingleProgramInstance(true);
            // Passes 5 * 1000 = 5000 as the wait. If this copy has not become the single instance
            // when the wait ends, the branch below forwards the arguments and exits.
            _instance.WaitForSingleInstance(5 * 1000);
            if (!_instance.IsSingleInstance)
            {
                Logger?.LogInformation("Another app instance is running.");
                IsAppShutdownStarted = true;
                MainViewModel.SkipSaveSettings = true;

                // A copy the browser starts with the sign-in's qi-desktop:// callback hands it to the
                // running copy's sign-in, which waits on this pipe; when that fails the running copy
                // is told to show the sign-in error.
                var callback = Task.Run(() => FENDANIA.App.Web.Security.Protocol.ProtocolCallbackArgsHandler.HandleAsync(
                    AppStartupInfo.Arguments, $"qi-oidc-callback-{FENDANIA.App.Web.QuickInstallerClientCredentials.ClientId}",
                    CancellationToken.None)).GetAwaiter().GetResult();
                // The running copy is found by the title of its message window. When no such
                // window exists, an error box is shown and this copy still exits.
                var msgWindow = ZalnoRia.Core.Windows.Interop.SafeUser32Api.FindWindow(null, "QIMessageWindow");
                if (msgWindow != IntPtr.Zero)
                {
                    // The branches are checked in this order: failed callback, UPDATE, scheduled
                    // run, then message 1025 with no text. Any status other than these two means a
                    // callback that was not passed on, so the running copy gets LOGIN_RETRY.
                    if (callback.Status is not (FENDANIA.App.Web.Security.Protocol.ProtocolCallbackHandlingStatus.NotProtocolCallback
                        or FENDANIA.App.Web.Security.Protocol.ProtocolCallbackHandlingStatus.Forwarded))
                    {
                        ZalnoRia.Core.Windows.Messaging.Messaging.SendText("LOGIN_RETRY", msgWindow);
                    }
                    else if (_isInstallUpdates)
                    {
                        var message = string.Join(" ", AppStartupInfo.Arguments);
                        Logger?.LogInformation("Sending message to app instance.");
                        ZalnoRia.Core.Windows.Messaging.Messaging.SendText(message, msgWindow);
                    }
                    else if (_scheduledInvocation != null)
                    {
                        // A scheduled run is done by the running copy, in its own session.
                        ZalnoRia.Core.Windows.Messaging.Messaging.SendText(_scheduledInvocation.ToMessage(), msgWindow);
                    }
                    else
                    {
                        ZalnoRia.Core.Windows.Messaging.Messaging.SendMessage(msgWindow, 1025);
                    }
                }
                else
                {
                    ZalnoRia.Core.WPF.MessageBoxExtensions.ShowErrorBox(
                        "Could not find QI Message Window", null);
                }

                Logger?.LogInformation("Existing App instance running, shutting down...");
                Current.Shutdown();
                return;
            }

            try
            {
                // Reads NoSplash straight from settings storage because the locator isn't loaded
                // yet. A failure is logged and startup goes on without a splash.
                var noSplash = new SettingsStorageService(LogHelper.LoggerFactory).GetUserSetting("NoSplash", false);
                // Minimized, update and scheduled starts get no splash, since their window starts
                // hidden.
                if (!noSplash && !AppStartupInfo.ArgumentsDictionary.ContainsKey("MINIMIZED") && !_isInstallUpdates && _scheduledInvocation == null)
                {
                    _splash = Views.SplashWindow.Show(@"Resources\Splash-Loading.png", false);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
                Logger?.LogError(e, "Error showing splash screen");
            }
        }
        catch (OperationCanceledException)
        {
            //Cancelled or closing
        }
        catch (Exception e)
        {
            // Any other construction failure is reported and ends the app.
            Trace.WriteLine(e.ToString());
            ShowCriticalAppError(e);
            Current?.Shutdown();
        }
    }

    #endregion

    #region error handling

    /// <summary>
    /// A NotImplementedException ends the app with code -1 and is not logged. Any other exception
    /// is reduced to its innermost exception, wrapped in a CRITICAL message and logged. Once
    /// shutdown has started, nothing more happens. Otherwise the exception goes to the server
    /// through MainViewModel and then to an error box.
    /// </summary>
    public static void ShowCriticalAppError(Exception e)
    {
        try
        {
            switch (e)
            {
                case NotImplementedException:
                    Current?.Shutdown(-1);
                    return;
            }

            var exception = e?.GetMostInnerException();
            var botEx = new Exception(
                $"CRITICAL: An unhandled exception has occurred in the application:\r\n\r\n{exception?.Message}", exception);
            Logger?.LogCritical(botEx, "Critical error in Main");
            if (IsAppShutdownStarted)
            {
                return; //App is constantly shutting down, we're outta here!
            }

            LogExceptionToServer(botEx);
            ZalnoRia.Core.WPF.MessageBoxExtensions.ShowErrorMessageBox(botEx);
        }
        catch (OperationCanceledException)
        {
            //Cancelled or closing
        }
        catch (Exception e2)
        {
            // If reporting the error fails, that second error is shown instead.
            ZalnoRia.Core.WPF.MessageBoxExtensions.ShowErrorMessageBox(e2, true);
        }
    }

    private static void LogExceptionToServer(Exception exception)
    {
        // Does nothing before OnStartup sets the locator, or while Main is null.
        _vmLocator?.Main?.LogExceptionToServer(exception);
    }

    /// <summary>Handler for unhandled exceptions in the application dispatcher.</summary>
    /// <param name="sender">Object.</param>
    /// <param name="e">Dispatcher Unhandled Exception event.</param>
    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        lock (LockObject)
        {
            // Every exception is marked handled so the dispatcher keeps running; shutdown is
            // requested explicitly further down.
            e.Handled = true;
            if (_handlesException)
            {
                return;
            }

            // This COM error code is swallowed without logging or shutdown, and a later
            // exception is still handled.
            if (e.Exception is COMException { ErrorCode: -2147221040 })
            {
                e.Handled = true;
                return;
            }

            _handlesException = true;

            // A NotImplementedException is logged but gets no dialog, since ShowCriticalAppError
            // would only shut the app down for it.
            if (e.Exception is not NotImplementedException)
            {
                Logger?.LogCritical(e.Exception, "Unhandled exception.");
                ShowCriticalAppError(e.Exception);
            }
            else
            {
                Logger?.LogCritical(e.Exception, "Unhandled exception.");
            }

            // Because the flag is already set, the exit that follows skips OnExit's settings save.
            IsAppShutdownStarted = true;
            MainViewModel.SkipSaveSettings = true;
            Current.Shutdown(-1);
        }
    }

    #endregion

    #region event handlers

    protected override void OnStartup(StartupEventArgs e)
    {
        // Uninstall, task-configuration and second-copy runs set this flag in the constructor.
        // Returning before base.OnStartup means no window is shown and no Startup event is raised.
        if (IsAppShutdownStarted)
        {
            return;
        }

        try
        {
            _vmLocator = TryFindResource(LOCATOR) as ViewModelLocator
                ?? throw new NotSupportedException("Cannot find ViewModelLocator Locator resource at startup.");
            // Drops any logger cached before the locator existed, so the next Logger access builds
            // one from SettingsVM.
            _logger = null;
            Logger?.LogDebug("OnStartup");
            ZalnoRia.Core.WPF.Helpers.WpfHelper.SetToUseCurrentCulture();

            // A one-off AppStartNextMinimized request is honoured here and cleared at the end of
            // startup.
            _startMinimized = AppStartupInfo.ArgumentsDictionary.ContainsKey("MINIMIZED")
                || _vmLocator.SettingsVM.Settings.AppViewSettings.AppStartNextMinimized;
            var currentMinToTray = _vmLocator.SettingsVM.Settings.MinimizeToTray;
            // MinimizeToTray is forced on while the window first shows, then restored to the saved
            // value at the end of startup.
            _vmLocator.SettingsVM.Settings.MinimizeToTray = true;

            _mainWindow = new Views.MainWindow();
            // WPF makes the first window made its MainWindow, which is the splash when one is shown.
            MainWindow = _mainWindow;
            // Update, minimized and scheduled starts open minimized, and the Hide call below puts
            // them in the tray.
            if (_isInstallUpdates || _startMinimized || _scheduledInvocation != null)
            {
                _mainWindow.WindowState = WindowState.Minimized;
            }

            _mainWindow.Show();
            // Shown minimized, the window raises no StateChanged, so it goes to the tray here.
            if (_mainWindow.WindowState == WindowState.Minimized)
            {
                _mainWindow.Hide();
            }
            // The splash closes only after the main window is up.
            _splash?.CloseSplashScreen();

            // Scheduled runs: the one this copy was started for, and those a second copy forwards.
            Ioc.Default.GetRequiredService<ISingleInstanceIpc>().MessageReceived += message =>
            {
                // Returns false for text that isn't a scheduled-run message, leaving it unclaimed,
                // and true once the run has started.
                if (!ScheduledClientInvocation.TryParseMessage(message, out var forwarded))
                {
                    return false;
                }

                RunScheduledUpdate(forwarded!);
                return true;
            };
            // This copy's own scheduled run starts only after the handler is attached.
            if (_scheduledInvocation != null)
            {
                RunScheduledUpdate(_scheduledInvocation);
            }

            _vmLocator.SettingsVM.Settings.AppViewSettings.AppStartNextMinimized = false;
            _vmLocator.SettingsVM.Settings.MinimizeToTray = currentMinToTray;
            Logger?.LogDebug("OnStartup completed");
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            Logger?.LogCritical(ex, "Error in OnStartup");
            // Also writes to the Windows event log, which still records the failure when Logger is
            // null.
            EventLog.WriteEntry("QuickInstaller", ex.ToString(), EventLogEntryType.Error);
            LogExceptionToServer(ex);
            // Setting the flag here makes OnExit skip saving settings.
            IsAppShutdownStarted = true;
            Current.Shutdown(-1);
        }

        // Reached after success or after a logged failure, but not after a cancellation, which
        // returns before this call.
        base.OnStartup(e);
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs? e)
    {
        // While PreventExit is set, the session end (log-off or shutdown) is refused.
        if (ViewModelLocator.PreventExit && e != null)
        {
            e.Cancel = true;
        }

        base.OnSessionEnding(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The flag is already true after any error path and after uninstall, task-configuration
        // and second-copy runs. As a result, settings are saved only on a normal exit, and only
        // once.
        if (IsAppShutdownStarted)
        {
            return;
        }

        IsAppShutdownStarted = true;
        try
        {
            Logger?.LogDebug("Exiting application...");
            var settings = CommunityToolkit.Mvvm.DependencyInjection.Ioc.Default
                .GetRequiredService<SettingsViewModel>();
            MainViewModel.SkipSaveSettings = true;
            // User settings are saved through SettingsViewModel, then the Properties settings
            // store. A failure is traced and sent to the server, and the exit goes on.
            settings.SaveUserSettings();
            FENDANIA.App.Properties.Settings.Default.Save();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ee)
        {
            System.Diagnostics.Trace.TraceError(ee.ToString());
            LogExceptionToServer(ee);
        }

        base.OnExit(e);
    }

    /// <summary>
    /// Runs a scheduled update check in this copy's one session (it refuses a second run while one
    /// is active), then drops administrator access and resumes the startup the run held back. A
    /// copy the task started exits with the run's exit code unless the run keeps it open.
    /// </summary>
    private async void RunScheduledUpdate(ScheduledClientInvocation invocation)
    {
        try
        {
            var main = _vmLocator!.Main;
            var activity = Ioc.Default.GetRequiredService<IForegroundActivityGate>();
            // Created once; the flag tells it whether this copy was started for a scheduled run.
            _scheduledLifetime ??= new ScheduledClientLifetime(_scheduledInvocation != null);
            // The runtime is passed as a factory. It is built from the main view model's installed
            // and portable app lists, a JSON run record in the user's local storage folder, and a
            // presenter that may keep the window open for attention.
            _scheduledSession ??= new ScheduledClientSession(() => new ScheduledUpdateRuntime(
                    main.InstalledAppsVM!, main.PortableAppsVM!,
                    new AutomaticUpdateBatchOptions(Ioc.Default.GetRequiredService<IPrivilegedHostHandoffClient>().HasVerifiedRetainedHostAsync),
                    new JsonAutomaticUpdateRunRecordStore(Path.Combine(AppVariables.AppUserLocalStorageFolder, "AutomaticUpdateRun.json")),
                    new AttentionRetainingAutomaticUpdateRunPresenter(main, _scheduledLifetime.KeepOpenForAttention, () => main.Settings.NotifyAfterAutomaticUpdates),
                    () => WpfHelper.Invoke(main.ResumeScheduledClientStartup)),
                activity, _vmLocator.SettingsVM.LoggerFactory.CreateLogger<ScheduledClientSession>());
            _scheduledLifetime.KeepOpenForCheckOnlyResults(invocation.Selection);

            // Because the method is async void, exceptions from the run or from the release below
            // are only logged, never shown.
            var exitCode = await _scheduledSession.RunAsync(invocation.RequestId, invocation.Selection);
            // Administrator access is dropped and startup resumed even when the run returned an
            // error code; only an exception skips these steps.
            await ScheduledRunAdministratorRelease.ReleaseAfterRunAsync(false, activity, Ioc.Default.GetRequiredService<IPrivilegedOperationClient>());
            main.ResumeScheduledClientStartup();
            if (_scheduledLifetime.ShouldExitAfterCompletion(main.IsBusy))
            {
                // The run's exit code becomes the process exit code.
                Current.Shutdown(exitCode);
            }
        }
        catch (Exception e)
        {
            Logger?.LogError(e, "Scheduled update run failed");
        }
    }

    /// <summary>
    /// Sets the tasks from the --name=value switches ElevatedAutomaticUpdateTaskConfigurator
    /// passes: the daily update task and the start-with-Windows task are made enabled, disabled or
    /// absent, and a task whose switch is left out stays as it is; with the identity switches only,
    /// the daily task keeps the settings of the released one. Returns 0, or 1 when it failed.
    /// </summary>
    private static int ConfigureUpdateTask(IEnumerable<string> arguments)
    {
        try
        {
            // Only name=value arguments count, and each is split at the first '='. For example,
            // '--set-autostart=enabled' gives key '--set-autostart' with value 'enabled', 'a=b=c'
            // gives 'a' with 'b=c', and a bare argument is dropped. A repeated name throws, so the
            // method returns 1.
            var switches = arguments.Select(argument => argument.Split('=', 2)).Where(pair => pair.Length == 2)
                .ToDictionary(pair => pair[0], pair => pair[1]);
            // Anything other than exactly 'enabled', including a missing switch, counts as off.
            bool IsEnabled(string name) => switches.GetValueOrDefault(name) == "enabled";
            var executable = AppStartupInfo.ExecutablePath;
            // The registration record goes to the storage folder of the user who asked.
            var localAppData = switches.GetValueOrDefault("--original-user-local-appdata")
                ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The tasks are registered for the user who asked, not for the elevated account.
            var originalUserSid = switches.GetValueOrDefault("--original-user-sid");
            var integrationStore = new JsonScheduledIntegrationStore(Path.Combine(localAppData,
                Path.GetFileName(AppVariables.AppUserLocalStorageFolder), "ScheduledIntegration.json"));
            using var registration = AutomaticUpdateTaskRegistrationComposition.CreateProduction(integrationStore,
                new AutomaticUpdateProductIdentity("QuickInstaller", ApplicationTask.AppTaskFolderName, ApplicationTask.AppTaskFolderName, "Check for updates"),
                Path.GetDirectoryName(executable)!, executable, ClientBuildIdentity.IsPortable, originalUserSid);
            // 'absent' removes the daily task. With neither this switch nor --set-autostart, the
            // identity-only call reconciles with PreserveReleasedTaskState. With only the
            // autostart switch, the daily task is left alone. Any other value reconciles with the
            // given settings, and only 'enabled' turns the task on.
            switch (switches.GetValueOrDefault("--set-scheduled-updates"))
            {
                case "absent":
                    registration.Remove(executable);
                    break;
                case null when !switches.ContainsKey("--set-autostart"):
                    registration.Reconcile(new AutomaticUpdateTaskOptions(false, false, false, 1, DateTime.Today, false, PreserveReleasedTaskState: true));
                    break;
                case null:
                    break;
                case var state:
                    // The interval defaults to '1'. --set-scheduled-time is required in HH:mm
                    // form; for example, '07:30' gives today at 07:30. A missing or malformed time
                    // or interval throws, which makes the result 1.
                    registration.Reconcile(new AutomaticUpdateTaskOptions(state == "enabled",
                        IsEnabled("--set-installed-automatic-updates"), IsEnabled("--set-portable-automatic-updates"),
                        short.Parse(switches.GetValueOrDefault("--set-scheduled-interval-days", "1"), CultureInfo.InvariantCulture),
                        DateTime.Today + TimeOnly.ParseExact(switches["--set-scheduled-time"], "HH:mm", CultureInfo.InvariantCulture).ToTimeSpan(),
                        IsEnabled("--set-scheduled-only-when-idle")));
                    break;
            }

            if (switches.GetValueOrDefault("--set-autostart") is { } autoStart)
            {
                // The start-with-Windows task passes /MINIMIZED, which the constructor and
                // OnStartup read as a hidden start with no splash.
                using var task = new ApplicationTask(false, "QuickInstaller", "Autostart", "Starts QuickInstaller with Windows.", "/MINIMIZED", runAtLogon: true);
                task.AppTask.PrincipalUserId = originalUserSid;
                if (autoStart == "absent")
                {
                    task.DeleteTask();
                }
                else
                {
                    // Any value other than 'enabled' saves the task disabled.
                    task.AppTask.Enabled = autoStart == "enabled";
                    task.SaveTask();
                }
            }

            return 0;
        }
        catch (Exception e)
        {
            Logger?.LogError(e, "Configuring the scheduled tasks failed");
            return 1;
        }
    }

    /// <summary>
    /// Disposes the window and the single-instance guard; either may be null after an early exit.
    /// </summary>
    public void Dispose()
    {
        _mainWindow?.Dispose();
        _instance?.Dispose();
    }

    #endregion
}
