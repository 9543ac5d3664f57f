/*
 * Extension methods for app rows open the feedback dialog, open the install location or online
 * software page, start or stop the install executable with an elevated fallback, and toggle
 * ignored updates. AppRowChrome holds each row's busy, checked and submit state and the
 * visibilities that follow shared settings. Several public methods bind live dependencies
 * (DialogHost, ShellHelper, the Ioc container) and pass them to internal overloads that take
 * delegates instead. Most failures are reported on the row through AppRowReporting: the first
 * status field gets a localized error and the second is preserved. StopAppProcessesAsync is the
 * exception; its failures reach the caller.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using FENDANIA.App.Models;
using FENDANIA.App.UI.Presentation;
using FENDANIA.App.UI.Services;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1;
using FENDANIA.PrivilegedOperations;
using ZalnoRia.Core;
using ZalnoRia.Core.Windows.Helpers;
using ZalnoRia.Core.Windows.Processes;
using ZalnoRia.Core.WPF;
using ZalnoRia.Core.WPF.Helpers;
using ZalnoRia.Core.WPF.Localization;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace FENDANIA.App.UI.ViewModels;

/// <summary>
/// Shared UI command and state behavior for app rows fed by <see cref="IAppRowViewModel"/>.
/// </summary>
public static class AppRowCommands
{
    /// <summary>
    /// Busy rows never allow feedback. Rows that need no local check always allow it. Otherwise the
    /// host must exist and be idle, the update check must have succeeded, and an installer must be
    /// present.
    /// </summary>
    public static bool CanFeedback(this IAppRowViewModel row)
    {
        if (row.IsBusy)
            return false;

        if (!row.RequiresLocalFeedbackCheck)
            return true;

        // A null Host fails the property pattern, so a row without a host cannot give feedback
        // here.
        return row.Host is { IsBusy: false }
            && row.SWStatus.HasSuccessfulUpdateCheck
            && ((ISWInstallerItem)row).HasSoftwareInstaller;
    }

    /// <summary>
    /// Shared awaited feedback workflow. The feedback host supplies the dialog runtime;
    /// this row method owns the app-specific installer-to-feedback mapping and row states.
    /// </summary>
    public static Task OpenAppFeedbackAsync(this IAppRowViewModel row) =>
        OpenAppFeedbackAsync(
            row,
            static (host, logger, settings) => new FeedbackViewModel(host, logger, settings),
            static (feedback, closing) => (Task)DialogHost.Show(feedback, "DialogRoot", closing),
            static isOpen => CommunityToolkit.Mvvm.DependencyInjection.Ioc.Default.GetRequiredService<MainViewModel>().IsWindowOpen = isOpen);

    /// <summary>
    /// The public overload passes a factory, DialogHost on "DialogRoot", and a setter for
    /// MainViewModel.IsWindowOpen. Callers can substitute all three.
    /// </summary>
    internal static async Task OpenAppFeedbackAsync(
        this IAppRowViewModel row,
        Func<IAppRowHost, ILogger, SettingsModel, FeedbackViewModel> feedbackFactory,
        Func<FeedbackViewModel, DialogClosingEventHandler, Task> dialogPresenter,
        Action<bool> setWindowOpen)
    {
        try
        {
            // The cast needs the row to implement ISWInstallerItem. A null installer throws before
            // the window-open flag is touched.
            var installer = ((ISWInstallerItem)row).SoftwareInstaller;
            ArgumentNullException.ThrowIfNull(installer);

            (string AppInfo, string ContextData) feedbackData = row.CreateFeedbackData(installer);

            var host = row.FeedbackHost;
            // The dialog uses the feedback host's logger with the row's own feedback settings.
            var feedback = feedbackFactory(host, host.Logger, row.FeedbackSettings);
            feedback.FeedbackType = UserFeedbackType.App;
            feedback.AppInfo = feedbackData.AppInfo;
            feedback.AppContextData = feedbackData.ContextData;

            // The flag is raised before awaiting the dialog. The finally below lowers it even when
            // the presenter throws.
            setWindowOpen(true);
            try
            {
                // The closing handler runs as the dialog closes. It shows the submitted message
                // only when the feedback was actually sent.
                await dialogPresenter(feedback, (_, _) =>
                {
                    // Closing without submitting is silent.
                    if (!feedback.IsSubmitted)
                        return;

                    feedback.SubmittedMessage.ShowInfoBox(
                        Loc.Get("FeedbackView.Title"));
                });
            }
            finally
            {
                setWindowOpen(false);
            }
        }
        catch (Exception ex) when (row.HandlesFeedbackFailureOnRow)
        {
            // This runs only when the row reports feedback failures itself. Otherwise the
            // exception filter is false and the exception propagates unchanged to the caller.
            AppRowReporting.SetError(
                row,
                ex,
                Loc.Get("Common.ErrorOccured"),
                "Error opening feedback dialog");
        }
    }

    public static void OpenInstallLocation(this ILocalAppRowViewModel row) =>
        row.OpenInstallLocation(ShellHelper.OpenLocation);

    internal static void OpenInstallLocation(this ILocalAppRowViewModel row, Action<string> openLocation)
    {
        try
        {
            // A blank location is ignored without any status change.
            if (string.IsNullOrWhiteSpace(row.InstallLocation))
            {
                return;
            }

            // With location "C:\Apps\Tool" and executable "tool.exe" the path is
            // "C:\Apps\Tool\tool.exe". If the executable is itself rooted, Path.Combine returns it
            // alone.
            var path = string.IsNullOrEmpty(row.InstallExecutable)
                ? row.InstallLocation
                : Path.Combine(row.InstallLocation, row.InstallExecutable);
            openLocation(path);
        }
        catch (Exception ex)
        {
            // Any failure from openLocation sets the first status field and keeps the second.
            AppRowReporting.PresentUnexpectedError(
                row,
                ex,
                nameof(OpenInstallLocation),
                StatusFieldChange.Set(Loc.Get("Common.ErrorOccured")),
                StatusFieldChange.Preserve);
        }
    }

    /// <summary>
    /// Opens the package's software page online using the configured admin API address.
    /// </summary>
    public static void OpenSoftwarePage(this IAppRowViewModel row, Guid packageUid) =>
        row.OpenSoftwarePage(
            packageUid,
            static (uid, url, logger) => uid.OpenSoftwareOnline(url, logger));

    private static void OpenSoftwareOnline(this Guid packageUid, string adminApiUrl, ILogger logger)
    {
        // Uri resolution keeps a base ending in "/api/" as ".../api/packages/{uid}". A base ending
        // in "/api" loses that segment. An unparsable base throws, and nothing here catches it.
        var url = new Uri(new Uri(adminApiUrl), $"packages/{packageUid}").AbsoluteUri;
        logger.LogDebug("Opening the software page {Url}", url);
        url.OpenUrl();
    }

    /// <summary>
    /// The URL comes from the row's client-server settings and logging uses the row's software page
    /// logger.
    /// </summary>
    internal static void OpenSoftwarePage(
        this IAppRowViewModel row,
        Guid packageUid,
        Action<Guid, string, ILogger> openSoftwarePage) =>
        openSoftwarePage(
            packageUid,
            row.RowSettings.ClientServerSettings.AdminApiUrl,
            row.SoftwarePageLogger);

    /// <summary>
    /// With start true the executable is launched. With start false, processes matching
    /// StopExecutable are stopped gracefully.
    /// </summary>
    public static async Task RunInstallExecutable(this ILocalAppRowViewModel row, bool start)
    {
        try
        {
            if (string.IsNullOrEmpty(row.InstallExecutable))
            {
                row.Host?.Logger.LogWarning("Install executable is not set.");
                return;
            }

            if (start)
            {
                // The using declaration disposes the session when the method returns. Nothing
                // waits on the process.
                using var session = row.ProcessService.Start(new ProcessRequest
                {
                    FileName = row.InstallExecutable
                });
                return;
            }

            // Without a stop executable a stop request does nothing and sets no status.
            if (string.IsNullOrEmpty(row.StopExecutable))
            {
                return;
            }

            var targets = row.ProcessService.GetExecutableStopTargets(row.StopExecutable);
            var result = await row.StopAppProcessesAsync(targets, ProcessStopMode.Graceful, CancellationToken.None);
            // No match reports not running, all stopped reports closed, and anything else reports
            // did not close. For 3 matched, 2 stopped and 1 skipped, the detail reads "2 of 3
            // closed; 1 skipped."
            AppRowReporting.SetInfo(
                row,
                Loc.Get(result.NothingMatched
                    ? "Status.ProcessNotRunning"
                    : result.AllStopped
                        ? "Status.ProcessClosed"
                        : "Status.ProcessDidNotClose"),
                $"Close process: {result.Stopped} of {result.Matched} closed; {result.Skipped} skipped.");
        }
        catch (Exception ex)
        {
            AppRowReporting.PresentUnexpectedError(
                row,
                ex,
                nameof(RunInstallExecutable),
                StatusFieldChange.Set(Loc.Get("Common.ErrorOccured")),
                StatusFieldChange.Preserve);
        }
    }

    /// <summary>
    /// Stops the targets, then asks for administrator consent once and delegates the access-denied
    /// remainder to the privileged broker. A Cancel or unavailable broker remains a skipped result.
    /// </summary>
    public static async Task<ProcessStopResult> StopAppProcessesAsync(
        this ILocalAppRowViewModel row,
        IReadOnlyList<ProcessStopTarget> targets,
        ProcessStopMode mode,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked only here. StopTargetsAsync receives no token.
        cancellationToken.ThrowIfCancellationRequested();
        var result = await row.ProcessService.StopTargetsAsync(targets, mode);
        // Without access-denied targets no consent prompt is shown.
        if (result.AccessDenied.Count == 0)
        {
            return result;
        }

        var consent = await CommunityToolkit.Mvvm.DependencyInjection.Ioc.Default
            .GetRequiredService<IAdministratorAccessConsentService>()
            .ResolveAsync(row.RowSettings, cancellationToken);
        // A null HostAvailability makes the comparison false, so elevation proceeds.
        if (consent.Cancelled || consent.HostAvailability?.SupportsOperation(PrivilegedOperationKind.StopOwnedProcesses) == false)
        {
            // The with expression replaces Skipped instead of adding to it.
            return result with { Skipped = result.AccessDenied.Count };
        }

        // Only the operation kind, machine scope, consent host lifetime and ProcessStop carry
        // call-specific values; the other positional arguments are empty, null or false. Only the
        // access-denied targets are sent. Any mode other than Graceful maps to Forceful.
        var spec = new PrivilegedOperationSpec(
            Guid.Empty,
            PrivilegedOperationKind.StopOwnedProcesses,
            string.Empty,
            new ArtifactHash("NONE", string.Empty),
            string.Empty,
            Array.Empty<string>(),
            null,
            InstallScopeType.Machine,
            consent.HostLifetime,
            false,
            null,
            false,
            null)
        {
            ProcessStop = new ElevatedProcessStopRequest(
                result.AccessDenied,
                mode == ProcessStopMode.Graceful
                    ? ElevatedProcessStopMode.Graceful
                    : ElevatedProcessStopMode.Forceful)
        };
        var privilegedResult = await CommunityToolkit.Mvvm.DependencyInjection.Ioc.Default
            .GetRequiredService<IPrivilegedOperationClient>()
            .ExecuteAsync(spec, cancellationToken);
        // These outcomes are logged at debug level and counted like a cancelled consent.
        if (privilegedResult.Outcome is PrivilegedExecutionOutcome.Cancelled
            or PrivilegedExecutionOutcome.Unavailable
            or PrivilegedExecutionOutcome.Unsupported)
        {
            row.Host?.Logger.LogDebug(
                "Elevated process stop skipped. Outcome={Outcome}; Reason={Reason}",
                privilegedResult.Outcome, privilegedResult.Error);
            return result with { Skipped = result.AccessDenied.Count };
        }
        // A failure throws, which RunInstallExecutable reports as an unexpected error.
        if (privilegedResult.Outcome == PrivilegedExecutionOutcome.Failed)
        {
            throw new InvalidOperationException(privilegedResult.Error ?? "Elevated process stop failed.");
        }
        // A null list counts as empty, leaving Stopped unchanged and AlreadyExited and Skipped at
        // zero.
        var privilegedStops = privilegedResult.ProcessStops
            ?? Array.Empty<ElevatedProcessStopResult>();
        // Stopped is added to, while AlreadyExited and Skipped are replaced by the elevated
        // counts. Example: 2 stopped and 3 denied, then 2 terminated and 1 already exited, gives
        // Stopped 4, AlreadyExited 1, Skipped 0.
        return result with
        {
            Stopped = result.Stopped + privilegedStops.Count(item =>
                item.Disposition == ElevatedProcessStopDisposition.Terminated),
            AlreadyExited = privilegedStops.Count(item =>
                item.Disposition == ElevatedProcessStopDisposition.AlreadyExited),
            Skipped = privilegedStops.Count(item =>
                item.Disposition == ElevatedProcessStopDisposition.Skipped)
        };
    }

    /// <summary>
    /// Toggles the row's ignore-update setting for the given ignore type and applies it through the host.
    /// </summary>
    public static async Task ToggleIgnoreUpdateAsync(this ILocalAppRowViewModel row, IgnoreVersionType ignoreType)
    {
        try
        {
            // Selecting the active ignore type again turns the ignore off.
            var newIgnoreType = row.IgnoreUpdate.IgnoreType == ignoreType
                ? IgnoreVersionType.None
                : ignoreType;

            // Host must be a non-null ILocalAppRowHost, or the exception lands in the catch below.
            // The version passed is null when the row has no installer.
            await ((ILocalAppRowHost)row.Host!).ApplyIgnoreUpdateAsync(row, newIgnoreType, row.SoftwareInstaller?.AppVersionFull);
            // Commands are refreshed only after the host has applied the new ignore type.
            row.RaiseCanExecuteCommands();
        }
        catch (Exception ex)
        {
            AppRowReporting.PresentUnexpectedError(
                row,
                ex,
                "ToggleIgnoreUpdate",
                StatusFieldChange.Set(Loc.Get("Common.ErrorOccured")),
                StatusFieldChange.Preserve);
        }
    }
}

/// <summary>
/// Owns the busy, checked and submission state and the display visibilities shared by app rows.
/// </summary>
internal sealed class AppRowChrome
{
    private readonly SettingsModel _settings;
    private readonly Action<string> _notify;
    /// <summary>
    /// This may be null, but NotifySubmissionChanged requires a callback.
    /// </summary>
    private readonly Action? _submissionChanged;
    /// <summary>
    /// The null-forgiving store means SetLocalBusy, SetLocalChecked and BaseCanSubmit need a host
    /// supplied at construction.
    /// </summary>
    private readonly ILocalAppRowHost _localHost;
    private readonly bool _observeLanguage;
    /// <summary>
    /// This lets Detach run more than once without unsubscribing twice.
    /// </summary>
    private bool _disposed;
    private bool _isBusy;
    private bool _isChecked;
    /// <summary>
    /// Submission is allowed until a caller clears it.
    /// </summary>
    private bool _canSubmitApp = true;

    public AppRowChrome(
        SettingsModel settings,
        Action<string> notify,
        Action? submissionChanged = null,
        ILocalAppRowHost? localHost = null,
        bool observeLanguage = false,
        bool subscribe = true)
    {
        _settings = settings;
        _notify = notify;
        _submissionChanged = submissionChanged;
        _localHost = localHost!;
        _observeLanguage = observeLanguage;
        // Detached copies pass false, so they never receive settings or language notifications.
        if (subscribe)
        {
            // The empty property name subscribes to every property change through the weak event
            // manager.
            PropertyChangedEventManager.AddHandler(
                (INotifyPropertyChanged)_settings,
                OnSettingChanged,
                string.Empty);
            if (_observeLanguage)
                Loc.LanguageChanged += OnLanguageChanged;
        }
    }

    /// <summary>
    /// Extra details show only at Comfortable density.
    /// </summary>
    public bool IsExtraDetailsVisible =>
        _settings.ListDensity == AppListDensity.Comfortable;

    public Visibility ExtraDetailsVisible =>
        IsExtraDetailsVisible.ToVisibility();

    /// <summary>
    /// Inverse of <see cref="ExtraDetailsVisible"/> at the current density.
    /// </summary>
    public Visibility NoExtraDetailsVisible =>
        (!IsExtraDetailsVisible).ToVisibility();

    public Visibility AppIconVisible =>
        _settings.ShowAppIcons.ToVisibility();

    public bool IsBusy => _isBusy;
    public bool IsChecked => _isChecked;
    public bool CanSubmitApp => _canSubmitApp;
    public Visibility IsBusyVisible => _isBusy.ToVisibility();
    public Visibility IsBusyInvisible => (!_isBusy).ToVisibility();
    public bool IsNotBusy => !_isBusy;

    /// <summary>Applies busy state, refreshes commands and tells the host when the row becomes idle.</summary>
    public bool SetLocalBusy(
        bool value,
        Action raiseCanExecuteCommands,
        IUpdateSWInstallerViewModel row)
    {
        // An unchanged value returns false with no notifications, command refresh or host call.
        if (_isBusy == value)
            return false;

        _isBusy = value;
        _notify(nameof(IsBusy));
        _notify(nameof(IsBusyVisible));
        _notify(nameof(IsBusyInvisible));
        _notify(nameof(IsNotBusy));
        // Commands are refreshed before the host hears of idleness, and the host is called only on
        // the busy-to-idle transition.
        raiseCanExecuteCommands();
        if (!value)
        {
            _localHost.OnAppBecameIdle(row);
        }
        return true;
    }

    /// <summary>Applies the checkbox value and refreshes the host's checked items unless this is a detached copy.</summary>
    public bool SetLocalChecked(bool value, bool isDetachedStagingCopy)
    {
        if (_isChecked == value)
            return false;

        _isChecked = value;
        _notify(nameof(IsChecked));
        // Detached staging copies leave the host's checked-items list alone.
        if (!isDetachedStagingCopy)
        {
            _localHost.RefreshCheckedItems();
        }
        return true;
    }

    /// <summary>
    /// No change notification is raised here, so the caller must raise one.
    /// </summary>
    public bool SetCanSubmitApp(bool value)
    {
        if (_canSubmitApp == value)
            return false;

        _canSubmitApp = value;
        return true;
    }

    /// <summary>Base submit guard combining row and host state.</summary>
    public bool BaseCanSubmit(bool canSubmitAfterUpdateCheck) =>
        !_isBusy
        && !_localHost.IsBusy
        && _localHost.HasUpdatesBeenChecked
        && canSubmitAfterUpdateCheck
        && _canSubmitApp;

    /// <summary>
    /// The callback is dispatched through WpfHelper at Normal priority.
    /// </summary>
    public void NotifySubmissionChanged() =>
        WpfHelper.Invoke(_submissionChanged!, DispatcherPriority.Normal);

    /// <summary>Copies the checked and submission state; busy state is not copied.</summary>
    public void CopyStagingOutcomeFrom(AppRowChrome source)
    {
        // Nothing is notified and the host is not refreshed.
        _isChecked = source._isChecked;
        _canSubmitApp = source._canSubmitApp;
    }

    /// <summary>
    /// The copy shares settings and host but is unsubscribed. Unlike CopyStagingOutcomeFrom, it
    /// also copies busy state.
    /// </summary>
    public AppRowChrome CreateDetachedCopy(Action<string> notify, Action submissionChanged) =>
        new(_settings, notify, submissionChanged, _localHost, observeLanguage: false, subscribe: false)
        {
            _isBusy = _isBusy,
            _isChecked = _isChecked,
            _canSubmitApp = _canSubmitApp
        };

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // A language change only re-runs the submission callback.
        _submissionChanged?.Invoke();
    }

    /// <summary>
    /// Converts shared settings changes into only those presentation bindings affected by them.
    /// </summary>
    private void OnSettingChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other setting names are ignored.
        switch (e.PropertyName)
        {
            case nameof(SettingsModel.ShowAppIcons):
                _notify(nameof(AppIconVisible));
                break;
            case nameof(SettingsModel.ListDensity):
                _notify(nameof(IsExtraDetailsVisible));
                _notify(nameof(ExtraDetailsVisible));
                _notify(nameof(NoExtraDetailsVisible));
                break;
        }
    }

    public void Detach()
    {
        // A second call returns here. Removing a handler that was never added, as for unsubscribed
        // copies, is still performed.
        if (_disposed)
            return;

        _disposed = true;
        PropertyChangedEventManager.RemoveHandler(
            (INotifyPropertyChanged)_settings,
            OnSettingChanged,
            string.Empty);
        if (_observeLanguage)
            Loc.LanguageChanged -= OnLanguageChanged;
    }
}
