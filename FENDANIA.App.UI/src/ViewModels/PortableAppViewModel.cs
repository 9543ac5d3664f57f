/*
 * Represents one scanned portable executable as a list row, with its commands and its row state.
 * Busy, checked, visibility and base submit state live in `_chrome`, which raises this row's
 * notifications through the callbacks it is given. `_installObservation` takes snapshots through
 * `ObserveInstall`, and `VerifyInstallReflectionAsync` re-reads the executable between them.
 * Removal runs `PortableAppRemoval` on the thread pool and reports the result to the host.
 */
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using FENDANIA.App.Models;
using FENDANIA.App.UI.Operations;
using FENDANIA.App.UI.Services;
using FENDANIA.Models.Shared;
using ZalnoRia.Core.Common;
using ZalnoRia.Core.Windows.Processes;
using ZalnoRia.Core.WPF;
using ZalnoRia.Core.WPF.Localization;
using ZalnoRia.InstalledApps;

namespace FENDANIA.App.UI.ViewModels;

/// <summary>
/// A row of the portable-apps list: the scanned executable (<see cref="PortableAppModel"/>) with
/// its commands and its busy/checked/submission state. Removing a portable app deletes its
/// executable (and its folder when left empty) through <see cref="PortableAppRemoval"/>.
/// </summary>
public class PortableAppViewModel : PortableAppModel, IUpdateSWInstallerViewModel, IAppRowViewModel, ILocalAppRowViewModel, ICheckable, IDisposable
{
    /// <summary>
    /// Static, so every row shares this one process service; `ProcessService` returns it.
    /// </summary>
    private static readonly IProcessService SharedProcessService = new ProcessService(new WindowsElevationContext());

    /// <summary>
    /// Must not be null (the constructor throws). The row reads its settings and logger from the
    /// host and sends its submit flow there.
    /// </summary>
    private readonly ILocalAppRowHost _host;
    /// <summary>
    /// Receives `OnPropertyChanged` and `OnSubmissionChanged` so it can raise this row's
    /// notifications itself.
    /// </summary>
    private readonly AppRowChrome _chrome;
    private readonly InstallObservationTracker _installObservation;
    /// <summary>
    /// Null means the service has no submission record for this app, so `IsSubmittedByMe` falls
    /// back to the base value.
    /// </summary>
    private SWAppSubmission? _submission;
    private bool _isRefreshing;

    public PortableAppViewModel(ILocalAppRowHost host)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        // This runs after `_host` is assigned, because the chrome takes `host.Settings` and the
        // host itself.
        _chrome = new AppRowChrome(host.Settings, OnPropertyChanged, OnSubmissionChanged, host, observeLanguage: true);
        _installObservation = new InstallObservationTracker(this, ObserveInstall);
    }

    #region IAppRowViewModel

    public IAppRowHost Host => _host;

    /// <summary>
    /// For example, a null `AppDisplayName`, an `AppName` of "Tool" and the executable tool.exe
    /// give "Tool (tool.exe)". If both names are null the result is "Unknown (tool.exe)".
    /// </summary>
    public string AppLogIdentity => $"{AppDisplayName ?? AppName ?? "Unknown"} ({InstallExecutable})";

    public string? CatalogInstallerInstallDirectory => InstallLocation;

    /// <summary>
    /// The app's `Language` value is passed on as the catalog locale id.
    /// </summary>
    public int CatalogInstallerLocaleId => Language;

    public SettingsModel RowSettings => _host.Settings;

    public SettingsModel FeedbackSettings => _host.Settings;

    public bool RequiresLocalFeedbackCheck => true;

    public IAppRowHost FeedbackHost => _host;

    /// <summary>
    /// The catalog installer names the package; the body describes the local executable it matched.
    /// </summary>
    public (string UrlData, string Body) CreateFeedbackData(SWInstaller installer) =>
        ($"{installer.AppDisplayName} {installer.AppVersion} ({installer.PackageUid})",
         $"{DisplayName} {DisplayVersion} {Platform} {Publisher} {InstallExecutable}");

    public bool HandlesFeedbackFailureOnRow => true;

    public ILogger SoftwarePageLogger => _host.Logger;

    #endregion

    #region ILocalAppRowViewModel

    public IProcessService ProcessService => SharedProcessService;

    public string? StopExecutable => InstallExecutable;

    #endregion

    #region Row state

    /// <summary>
    /// Portable rows never have a package execution context.
    /// </summary>
    public PackageExecutionContext? ExecutionContext => null;

    public bool IsBusy
    {
        get => _chrome.IsBusy;
        // Passes `RaiseCanExecuteCommands` along so commands whose guards test `IsBusy` are
        // re-queried when busy changes.
        set => _chrome.SetLocalBusy(value, RaiseCanExecuteCommands, this);
    }

    public bool IsNotBusy => _chrome.IsNotBusy;

    public Visibility IsBusyVisible => _chrome.IsBusyVisible;

    public Visibility IsBusyInvisible => _chrome.IsBusyInvisible;

    /// <summary>
    /// Hides the base `IsChecked`. A reference typed as `PortableAppModel` still reaches the base
    /// member, not the chrome.
    /// </summary>
    public new bool IsChecked
    {
        get => _chrome.IsChecked;
        set => _chrome.SetLocalChecked(value, false);
    }

    public bool IsRefreshing
    {
        get => _isRefreshing;
        // `SetProperty` raises a notification only when the value actually changes.
        private set => SetProperty(ref _isRefreshing, value);
    }

    public bool IsMonitoringEnabled { get; set; }

    public Visibility AppIconVisible => _chrome.AppIconVisible;

    public bool IsExtraDetailsVisible => _chrome.IsExtraDetailsVisible;

    public Visibility ExtraDetailsVisible => _chrome.ExtraDetailsVisible;

    public Visibility NoExtraDetailsVisible => _chrome.NoExtraDetailsVisible;

    #endregion

    #region Submission

    public SWAppSubmission? Submission
    {
        get => _submission;
        set
        {
            // The check is by reference: assigning the same instance raises nothing, but an equal
            // copy still raises.
            if (ReferenceEquals(_submission, value)) return;
            _submission = value;
            OnPropertyChanged();
            // After this property's own notification, the change is also handed to `_chrome`.
            OnSubmissionPropertyChanged();
        }
    }

    /// <summary>The service's submission record decides; without one the local settings do.</summary>
    public new bool IsSubmittedByMe => Submission?.SubmittedByMe ?? base.IsSubmittedByMe;

    /// <summary>Only an app the catalog does not know yet can be submitted, and only once.</summary>
    public bool CanSubmitApp
    {
        // With no catalog installer, no submission and `IsSubmitted` false, true is passed in, and
        // the chrome's `BaseCanSubmit` gives the final answer.
        get => _chrome.BaseCanSubmit(!HasSoftwareInstaller && Submission is null && !IsSubmitted);
        set
        {
            // Dependent notifications are raised only when the chrome reports a change.
            if (_chrome.SetCanSubmitApp(value))
                OnSubmissionChanged();
        }
    }

    public Visibility SubmitAppButtonVisible => (!HasSoftwareInstaller).ToVisibility();

    /// <summary>
    /// A submission record or the `IsSubmitted` flag selects the "submitted" texts. Otherwise the
    /// button offers to submit.
    /// </summary>
    public string SubmitAppButtonText => Submission is not null || IsSubmitted
        ? Loc.Get(IsSubmittedByMe ? "Apps.SubmittedByMe" : "Apps.Submitted")
        : Loc.Get("Apps.SubmitApp");

    public void OnSubmissionPropertyChanged() => _chrome.NotifySubmissionChanged();

    /// <summary>
    /// Raises every property derived from submission state, then re-queries `SubmitAppCommand`.
    /// </summary>
    private void OnSubmissionChanged()
    {
        OnPropertyChanged(nameof(IsSubmittedByMe));
        OnPropertyChanged(nameof(CanSubmitApp));
        OnPropertyChanged(nameof(SubmitAppButtonVisible));
        OnPropertyChanged(nameof(SubmitAppButtonText));
        SubmitAppCommand.NotifyCanExecuteChanged();
    }

    #endregion

    #region Commands

    private AsyncRelayCommand<IgnoreVersionType>? _ignoreUpdateCommand;
    /// <summary>
    /// Created on first access; enabled only while not busy and a catalog installer exists.
    /// </summary>
    public AsyncRelayCommand<IgnoreVersionType> IgnoreUpdateCommand =>
        _ignoreUpdateCommand ??= new(ignoreType => this.ToggleIgnoreUpdateAsync(ignoreType), _ => !IsBusy && HasSoftwareInstaller);

    /// <summary>A portable app can be removed while its executable is known.</summary>
    public bool CanUninstall => !string.IsNullOrEmpty(InstallExecutable);

    private RelayCommand? _uninstallAppCommand;
    /// <summary>
    /// Acts only when the host is a `PortableAppsViewModel`. It passes a one-element list and
    /// discards the returned task.
    /// </summary>
    public RelayCommand UninstallAppCommand =>
        _uninstallAppCommand ??= new(() => _ = (_host as PortableAppsViewModel)?.UninstallAppsListAsync([this]),
            () => !IsBusy && CanUninstall);

    private RelayCommand<string>? _openLocationCommand;
    public RelayCommand<string> OpenLocationCommand =>
        _openLocationCommand ??= new(_ => this.OpenInstallLocation(), _ => !string.IsNullOrWhiteSpace(InstallLocation));

    private AsyncRelayCommand<bool>? _runInstallExecutableCommand;
    /// <summary>
    /// The bool argument goes straight to `RunInstallExecutable`. The command is enabled while an
    /// executable path is set.
    /// </summary>
    public AsyncRelayCommand<bool> RunInstallExecutableCommand =>
        _runInstallExecutableCommand ??= new(start => this.RunInstallExecutable(start), _ => !string.IsNullOrEmpty(InstallExecutable));

    private RelayCommand? _submitAppCommand;
    public RelayCommand SubmitAppCommand =>
        _submitAppCommand ??= new(() => _ = _host.OpenSubmitAppAsync(this), () => CanSubmitApp);

    public bool CanFeedbackApp => this.CanFeedback();

    private RelayCommand? _appFeedbackCommand;
    public RelayCommand AppFeedbackCommand =>
        _appFeedbackCommand ??= new(async () => await this.OpenAppFeedbackAsync(), () => CanFeedbackApp);

    /// <summary>
    /// Besides the commands, this raises `CanSubmitApp` and `CanFeedbackApp`, which are computed
    /// and have no change notification of their own.
    /// </summary>
    public void RaiseCanExecuteCommands()
    {
        IgnoreUpdateCommand.NotifyCanExecuteChanged();
        UninstallAppCommand.NotifyCanExecuteChanged();
        OpenLocationCommand.NotifyCanExecuteChanged();
        RunInstallExecutableCommand.NotifyCanExecuteChanged();
        SubmitAppCommand.NotifyCanExecuteChanged();
        AppFeedbackCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanSubmitApp));
        OnPropertyChanged(nameof(CanFeedbackApp));
    }

    #endregion

    #region Install observation

    /// <summary>A portable app is present while its executable exists.</summary>
    internal InstallObservation ObserveInstall() => InstallObservation.From(this, File.Exists(InstallExecutable));

    /// <summary>
    /// These three forward to the tracker, which reads the row's state through `ObserveInstall`.
    /// </summary>
    public void CaptureInstallObservation() => _installObservation.Capture();

    public void ClearInstallObservation() => _installObservation.Clear();

    public bool ConsumeInstallObservationChange() => _installObservation.Consume();

    /// <summary>
    /// A copy or extract replaces the files in place, so the executable's version info is read
    /// again before each comparison.
    /// </summary>
    public Task<bool> VerifyInstallReflectionAsync(CancellationToken ct) =>
        _installObservation.VerifyAsync(
            () => RefreshAppValuesAsync(ct),
            delay => Task.Delay(delay, ct));

    public Task RefreshAppValuesAsync(CancellationToken cancellationToken)
    {
        // Cancellation is checked only before starting. The reads below are synchronous, and a
        // completed task is returned.
        cancellationToken.ThrowIfCancellationRequested();
        // The `finally` block clears the flag even when `GetVersionInfo` or `SetAppIcon` throws.
        IsRefreshing = true;
        try
        {
            // Setting the version info re-reads the name and version from the executable.
            ExecutableVersionInfo = InstallExecutable?.GetVersionInfo();
            SetAppIcon(true);
        }
        finally
        {
            IsRefreshing = false;
        }
        return Task.CompletedTask;
    }

    #endregion

    /// <summary>
    /// Deletes the executable (to the recycle bin or for good) and its folder when left empty.
    /// </summary>
    public Task<bool> UninstallAppAsync(PortableRemovalDisposition disposition, CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            // Runs on the thread pool. The token only stops the work if it is cancelled before the
            // work starts.
            PortableRemovalResult result = new PortableAppRemoval().Remove(
                InstallExecutable, InstallLocation, disposition);
            // On failure, a localized status and a detail string with the failure and exception
            // message go to the row, and false is returned. The list removes the row only on true.
            if (!result.Succeeded)
            {
                AppRowReporting.SetError(this, Loc.Get("Status.DeleteNotCompleted"),
                    $"Delete failed: {result.Failure} {result.Exception?.Message}");
            }
            return result.Succeeded;
        }, cancellationToken);

    /// <summary>
    /// Hides the base `Dispose`. Because the class lists `IDisposable` itself, calls through that
    /// interface reach this method. It detaches the chrome before the base cleanup.
    /// </summary>
    public new void Dispose()
    {
        _chrome.Detach();
        base.Dispose();
    }
}
