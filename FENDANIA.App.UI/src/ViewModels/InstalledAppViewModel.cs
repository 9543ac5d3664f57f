/*
 * A row of the installed-apps list, kept in step with one registry uninstall entry and running
 * that entry's own maintenance commands. The constructors copy the scanned values in and hand
 * busy, checked, visibility and submission state to an AppRowChrome, whose callbacks raise this
 * row's notifications. RefreshFromRegistryChange reads the key again through a staged copy, or
 * asks the host's repository for a replacement key when the old one is gone. UninstallAppAsync and
 * ExecuteMaintenanceActionAsync record an operation intent first and then go through
 * RunRegisteredCommandAsync, and that intent decides how a vanished entry is classified
 * afterwards. Staging copies get their own chrome and observation tracker, so work on a copy does
 * not touch the original row.
 */
using System.Windows;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using FENDANIA.App.Models;
using FENDANIA.App.UI.Operations;
using FENDANIA.App.UI.Presentation;
using FENDANIA.App.UI.Services;
using FENDANIA.Models.Shared;
using FENDANIA.PrivilegedOperations;
using ZalnoRia.Core;
using ZalnoRia.Core.Common;
using ZalnoRia.Core.Windows.Processes;
using ZalnoRia.Core.Windows.Registry;
using ZalnoRia.Core.WPF;
using ZalnoRia.Core.WPF.Localization;
using ZalnoRia.InstalledApps;
using ZalnoRia.InstalledApps.Models;

namespace FENDANIA.App.UI.ViewModels;

/// <summary>
/// A row of the installed-apps list: the registry entry (<see cref="InstalledAppModel"/>) with its
/// commands, its busy/checked/submission state and the operations the row runs itself (refresh from
/// the registry, uninstall, modify and repair through the registered commands).
/// </summary>
public class InstalledAppViewModel : InstalledAppModel, IUpdateSWInstallerViewModel, IAppRowViewModel, ILocalAppRowViewModel, ICheckable, IDisposable
{
    /// <summary>
    /// One process service is built for the whole type and shared by every row through
    /// ProcessService, so rows do not each create their own.
    /// </summary>
    private static readonly IProcessService SharedProcessService = new ProcessService(new WindowsElevationContext());

    private readonly ILocalAppRowHost _host;
    /// <summary>
    /// Not readonly: CreateDetachedStagingCopy gives the copy its own chrome, bound to the copy's
    /// callbacks.
    /// </summary>
    private AppRowChrome _chrome;
    /// <summary>
    /// Replaced on staging copies for the same reason as _chrome.
    /// </summary>
    private InstallObservationTracker _installObservation;
    private SWAppSubmission? _submission;
    private bool _isRefreshing;

    /// <summary>
    /// Chains to the host-only constructor first, so _host, the chrome and the tracker exist before
    /// CopyProperties assigns any value.
    /// </summary>
    public InstalledAppViewModel(ILocalAppRowHost host, IInstalledApp app) : this(host)
    {
        // Takes every value the scan (or the cached list) read for this entry, the registry key
        // included.
        app.CopyProperties(this);
    }

    public InstalledAppViewModel(ILocalAppRowHost host)
    {
        // A null host is rejected at once, because every row member that reads settings, the
        // logger or the repository goes through it.
        _host = host ?? throw new ArgumentNullException(nameof(host));
        // The chrome receives this row's OnPropertyChanged and OnSubmissionChanged as callbacks,
        // so state it holds raises notifications on this row.
        _chrome = new AppRowChrome(host.Settings, OnPropertyChanged, OnSubmissionChanged, host, observeLanguage: true);
        // The tracker takes its snapshots through ObserveInstall, so what it compares is the
        // registry-backed values plus IsSourcePresent.
        _installObservation = new InstallObservationTracker(this, ObserveInstall);
    }

    #region IAppRowViewModel

    public IAppRowHost Host => _host;

    /// <summary>
    /// Falls back from display name to name to "Unknown", so a row with neither reads "Unknown ("
    /// followed by its registry key and ")".
    /// </summary>
    public string AppLogIdentity => $"{AppDisplayName ?? AppName ?? "Unknown"} ({RegKeyString})";

    public string? CatalogInstallerInstallDirectory => InstallLocation;

    /// <summary>
    /// The entry's Language value serves as the locale id when a catalog installer is matched
    /// against this row.
    /// </summary>
    public int CatalogInstallerLocaleId => Language;

    public SettingsModel RowSettings => _host.Settings;

    public SettingsModel FeedbackSettings => _host.Settings;

    public bool RequiresLocalFeedbackCheck => true;

    public IAppRowHost FeedbackHost => _host;

    /// <summary>
    /// The catalog installer names the package; the body describes the local entry it matched.
    /// </summary>
    public (string UrlData, string Body) CreateFeedbackData(SWInstaller installer) =>
        ($"{installer.AppDisplayName} {installer.AppVersion} ({installer.PackageUid})",
         $"{DisplayName} {DisplayVersion} {Platform} {Publisher} {RegKeyString}");

    public bool HandlesFeedbackFailureOnRow => true;

    public ILogger SoftwarePageLogger => _host.Logger;

    #endregion

    #region ILocalAppRowViewModel

    public IProcessService ProcessService => SharedProcessService;

    public string? StopExecutable => ProcessControlExecutable;

    #endregion

    #region Row state

    public PackageExecutionContext? ExecutionContext => null;

    public bool IsBusy
    {
        get => _chrome.IsBusy;
        // Passing RaiseCanExecuteCommands lets the chrome refresh every command's can-execute
        // state when busy changes.
        set => _chrome.SetLocalBusy(value, RaiseCanExecuteCommands, this);
    }

    public bool IsNotBusy => _chrome.IsNotBusy;

    public Visibility IsBusyVisible => _chrome.IsBusyVisible;

    public Visibility IsBusyInvisible => _chrome.IsBusyInvisible;

    public new bool IsChecked
    {
        get => _chrome.IsChecked;
        // The chrome is told whether this row is a staging copy, so it can handle checking on a
        // copy differently from the real row.
        set => _chrome.SetLocalChecked(value, IsDetachedStagingCopy);
    }

    public bool IsRefreshing
    {
        get => _isRefreshing;
        private set => SetProperty(ref _isRefreshing, value);
    }

    /// <summary>While false the row's own operation owns its registry entry.</summary>
    public bool IsMonitoringEnabled { get; set; }

    /// <summary>The directory scan writes its progress and errors here, so the setter is public.</summary>
    public new string AppSizeText
    {
        get => base.AppSizeText;
        set => base.AppSizeText = value;
    }

    public Visibility AppIconVisible => _chrome.AppIconVisible;

    public bool IsExtraDetailsVisible => _chrome.IsExtraDetailsVisible;

    public Visibility ExtraDetailsVisible => _chrome.ExtraDetailsVisible;

    public Visibility NoExtraDetailsVisible => _chrome.NoExtraDetailsVisible;

    /// <summary>
    /// Both flags are computed on each read from the entry's current values, so they follow
    /// registry refreshes without stored state.
    /// </summary>
    public bool CanUninstall => this.CanBeUninstalled();

    public bool CanUninstallSilent => this.CanSilentUninstall();

    #endregion

    #region Submission

    public SWAppSubmission? Submission
    {
        get => _submission;
        set
        {
            // Reassigning the same instance raises nothing; a different instance always notifies,
            // even if its contents are equal.
            if (ReferenceEquals(_submission, value)) return;
            _submission = value;
            OnPropertyChanged();
            // The chrome is told after the property itself, so its dependent state sees the new
            // submission.
            OnSubmissionPropertyChanged();
        }
    }

    /// <summary>The service's submission record decides; without one the local settings do.</summary>
    public new bool IsSubmittedByMe => Submission?.SubmittedByMe ?? base.IsSubmittedByMe;

    /// <summary>Only an app the catalog does not know yet can be submitted, and only once.</summary>
    public bool CanSubmitApp
    {
        // The row's own rule (no catalog installer, no submission record, not already submitted)
        // is passed to the chrome, which combines it with its own state.
        get => _chrome.BaseCanSubmit(!HasSoftwareInstaller && Submission is null && !IsSubmitted);
        set
        {
            // Dependent properties and the command are refreshed only when the chrome reports that
            // the value really changed.
            if (_chrome.SetCanSubmitApp(value))
                OnSubmissionChanged();
        }
    }

    public Visibility SubmitAppButtonVisible => (!HasSoftwareInstaller).ToVisibility();

    /// <summary>
    /// A submitted app shows whose submission it is; any other row offers to submit.
    /// </summary>
    public string SubmitAppButtonText => Submission is not null || IsSubmitted
        ? Loc.Get(IsSubmittedByMe ? "Apps.SubmittedByMe" : "Apps.Submitted")
        : Loc.Get("Apps.SubmitApp");

    public void OnSubmissionPropertyChanged() => _chrome.NotifySubmissionChanged();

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
    /// Ignoring an update only makes sense for a row matched to a catalog installer, and not while
    /// an operation runs.
    /// </summary>
    public AsyncRelayCommand<IgnoreVersionType> IgnoreUpdateCommand =>
        _ignoreUpdateCommand ??= new(ignoreType => this.ToggleIgnoreUpdateAsync(ignoreType), _ => !IsBusy && HasSoftwareInstaller);

    private RelayCommand? _uninstallAppCommand;
    /// <summary>
    /// Uninstall goes through the page's request flow; when the host is not an
    /// InstalledAppsViewModel the command does nothing, and the returned task is discarded.
    /// </summary>
    public RelayCommand UninstallAppCommand =>
        _uninstallAppCommand ??= new(() => _ = (_host as InstalledAppsViewModel)?.RequestUninstallAppAsync(this), () => !IsBusy && CanUninstall);

    private RelayCommand<string>? _openLocationCommand;
    public RelayCommand<string> OpenLocationCommand =>
        _openLocationCommand ??= new(_ => this.OpenInstallLocation(), _ => !string.IsNullOrWhiteSpace(InstallLocation));

    private AsyncRelayCommand<bool>? _runInstallExecutableCommand;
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
    /// Called when busy changes; besides the commands it re-raises CanSubmitApp and CanFeedbackApp,
    /// which bindings read directly.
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

    /// <summary>
    /// The snapshot is taken from this row's current values, so it must be read after a refresh to
    /// reflect the registry.
    /// </summary>
    internal InstallObservation ObserveInstall() => InstallObservation.From(this, IsSourcePresent);

    public void CaptureInstallObservation() => _installObservation.Capture();

    public void ClearInstallObservation() => _installObservation.Clear();

    public bool ConsumeInstallObservationChange() => _installObservation.Consume();

    /// <summary>Compares with values observed elsewhere, e.g. on a staged copy of this row.</summary>
    internal bool ConsumeInstallObservationChange(InstallObservation current) => _installObservation.Consume(current);

    /// <summary>
    /// The verification's refresh step re-reads the registry synchronously; its waits are cancelled
    /// with ct.
    /// </summary>
    public Task<bool> VerifyInstallReflectionAsync(CancellationToken ct) =>
        _installObservation.VerifyAsync(
            () =>
            {
                RefreshFromRegistryChange();
                return Task.CompletedTask;
            },
            delay => Task.Delay(delay, ct));

    #endregion

    #region Registry

    /// <summary>
    /// Reads the entry again from its registry key. A vanished key is looked for among its siblings
    /// (a reinstall often writes a new key); while the row's own install runs a vanished entry is
    /// retained, otherwise the row is reported removed.
    /// </summary>
    public InstalledAppMembershipDisposition RefreshFromRegistryChange()
    {
        RegistryKey? key = null;
        try
        {
            // With no key string nothing is opened, and the row goes straight to the replacement
            // search below.
            key = !string.IsNullOrEmpty(RegKeyString)
                ? RegistryKeyExtensions.OpenRegKey(RegKeyString, false, RegistryView.Default, string.Empty)
                : null;
        }
        catch (Exception ex)
        {
            // A key that fails to open is only logged at debug level and is then treated like a
            // vanished key.
            AppRowReporting.Debug(this, $"Reopening the registry key failed: {ex.Message}");
        }

        if (key is not null)
        {
            // The change flag is taken before the key is disposed, since the key is not used after
            // that.
            bool changed = ApplyRegistryValues(key);
            key.Dispose();
            // CompleteSourceReconciliation sits left of the ||, so it always runs, even when
            // values changed; either one yields Refreshed.
            return CompleteSourceReconciliation(InstalledAppObservedPresence.Present) || changed
                ? InstalledAppMembershipDisposition.Refreshed
                : InstalledAppMembershipDisposition.Unchanged;
        }

        // The host must also be an IInstalledAppsViewModel here; the cast throws otherwise. The
        // current DisplayVersion helps the repository choose among sibling keys.
        RegistryKeyRebindResult rebind = ((IInstalledAppsViewModel)_host).Repository.FindReplacementRegKey(this, DisplayVersion);
        switch (rebind.Disposition)
        {
            case InstalledAppReplacementDisposition.Matched:
                // RegKey is rebound first, so later refreshes open the new key instead of
                // searching again.
                RegKey = rebind.RegistryKey;
                // Whether values changed does not matter here; a rebind is always reported as
                // Rebound.
                ApplyRegistryValues(rebind.RegistryKey!);
                CompleteSourceReconciliation(InstalledAppObservedPresence.Present);
                return InstalledAppMembershipDisposition.Rebound;
            case InstalledAppReplacementDisposition.Ambiguous:
                // With several candidates the key is left as it was and the presence is only
                // marked ambiguous.
                CompleteSourceReconciliation(InstalledAppObservedPresence.Ambiguous);
                return InstalledAppMembershipDisposition.Ambiguous;
            default:
                // Only an install or update keeps a vanished entry; an explicit uninstall, or no
                // intent, falls through to Removed without reconciliation.
                if (OperationIntent == InstalledAppOperationIntent.InstallOrUpdate)
                {
                    CompleteSourceReconciliation(InstalledAppObservedPresence.OperationRetained);
                    return InstalledAppMembershipDisposition.OperationRetained;
                }
                return InstalledAppMembershipDisposition.Removed;
        }
    }

    /// <summary>
    /// Reads the key into a staged copy and commits only the values that differ, so unchanged
    /// entries raise no notifications.
    /// </summary>
    private bool ApplyRegistryValues(RegistryKey key)
    {
        // Values are read into a copy first, so derived MSI and critical values are settled before
        // anything reaches the visible row.
        var staged = (InstalledAppModel)CreateDetachedStagingCopy();
        key.CopyRegistryValues<UninstallRegKey>(false).CopyProperties(staged);
        staged.SetMsiInstallerValues();
        staged.SetCriticalValues();
        // Only differing values are written back, and the outcome tells the caller whether
        // anything changed.
        return ApplyDetachedObservedValuesOutcome(staged).HasChanges;
    }

    /// <summary>Finds the install folder and main executable from the App Paths entries.</summary>
    public void SetInstalledAppValues(List<AppPath> appPaths, CancellationToken ct)
    {
        // Cancellation is checked before each step, so a cancelled scan stops between locating the
        // folder and filling in missing values.
        ct.ThrowIfCancellationRequested();
        this.SetInstallLocationAndExec(appPaths);
        ct.ThrowIfCancellationRequested();
        this.SetMissingValues();
    }

    /// <summary>
    /// Cancellation inside the scan is swallowed; a token already cancelled keeps the task from
    /// starting at all.
    /// </summary>
    public Task GetDirSizeAsync(CancellationToken ct) =>
        Task.Run(() =>
        {
            try
            {
                this.SetDirSize(ct);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // SetDirSize already shows the message in the size column.
                AppRowReporting.Debug(this, $"Directory size failed: {ex.Message}");
            }
        }, ct);

    public async Task RefreshAppValuesAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // IsRefreshing is raised on the caller's thread, the registry read runs on the thread
        // pool, and SetAppIcon runs back on the caller's context after it.
        IsRefreshing = true;
        try
        {
            await Task.Run(RefreshFromRegistryChange, cancellationToken);
            SetAppIcon();
        }
        finally
        {
            // Reset in finally, so a failed or cancelled refresh does not leave the row marked as
            // refreshing.
            IsRefreshing = false;
        }
    }

    #endregion

    #region Uninstall and maintenance

    /// <summary>
    /// Runs the entry's registered uninstaller. Machine-wide entries run through the privileged host
    /// with the access the batch resolved; per-user and MSIX entries run directly. Success means
    /// the uninstaller succeeded and the entry is gone from the registry.
    /// </summary>
    public async Task<bool> UninstallAppAsync(
        UninstallMode uninstallMode,
        bool silent,
        AppOperationSession operation,
        AdministratorAccessResolution? administratorAccess,
        bool isBatch,
        CancellationToken cancellationToken)
    {
        // The intent is recorded before the command runs, so a vanished entry is classified as
        // Removed rather than retained.
        RecordOperationIntent(InstalledAppOperationIntent.ExplicitUninstall);
        bool completed = await RunRegisteredCommandAsync(uninstallMode, silent, administratorAccess, cancellationToken);
        // Failures and non-uninstall modes return the command's result without reading the
        // registry again.
        if (!completed || uninstallMode != UninstallMode.Uninstall)
            return completed;

        // Success needs the entry gone: Refreshed, Rebound, Ambiguous or Unchanged all return
        // false.
        return RefreshFromRegistryChange() == InstalledAppMembershipDisposition.Removed;
    }

    public IReadOnlyList<OperationBatchReviewAction> CreateMaintenanceActions()
    {
        // Capacity 4 matches the number of actions this method can offer.
        var actions = new List<OperationBatchReviewAction>(4);
        // Modify and repair repeat their check in a predicate, so the action is disabled if the
        // entry changes after the list is built.
        if (this.CanModify())
            actions.Add(new OperationBatchReviewAction("modify",
                Loc.Get("InstalledApps.Maintenance.Modify"),
                Loc.Get("InstalledApps.Maintenance.ModifyDescription"),
                () => !IsBusy && this.CanModify()));
        if (this.CanRepair())
            actions.Add(new OperationBatchReviewAction("repair",
                Loc.Get("InstalledApps.Maintenance.Repair"),
                Loc.Get("InstalledApps.Maintenance.RepairDescription"),
                () => !IsBusy && this.CanRepair()));
        // The settings action has no predicate, so it stays available while the row is busy.
        if (IsMsix && !string.IsNullOrEmpty(PackageFamilyName))
            actions.Add(new OperationBatchReviewAction("settings",
                Loc.Get("InstalledApps.Maintenance.Settings"),
                Loc.Get("InstalledApps.Maintenance.SettingsDescription")));
        if (!string.IsNullOrEmpty(ProcessControlExecutable))
            actions.Add(new OperationBatchReviewAction("terminate",
                Loc.Get("InstalledApps.Maintenance.Terminate"),
                Loc.Get("InstalledApps.Maintenance.TerminateDescription"),
                () => !IsBusy));
        return actions;
    }

    /// <summary>Runs an action offered by <see cref="CreateMaintenanceActions"/>.</summary>
    public async Task<bool> ExecuteMaintenanceActionAsync(string actionId, CancellationToken ct)
    {
        // The ids must match those built by CreateMaintenanceActions; any other id throws below.
        switch (actionId)
        {
            case "modify":
            case "repair":
                UninstallMode mode = actionId == "modify" ? UninstallMode.Modify : UninstallMode.Repair;
                AdministratorAccessResolution? access = null;
                // Consent is asked only when the entry needs elevation; a cancelled consent
                // returns false before anything runs.
                if (RequiresAdministrator)
                {
                    access = await Ioc.Default.GetRequiredService<IAdministratorAccessConsentService>()
                        .ResolveAsync(RowSettings, ct);
                    if (access.Cancelled) return false;
                }
                // Modify and repair record InstallOrUpdate, so a key that vanishes during them is
                // retained rather than reported removed.
                RecordOperationIntent(InstalledAppOperationIntent.InstallOrUpdate);
                bool completed = await RunRegisteredCommandAsync(mode, false, access, ct);
                // The registry is re-read only after a completed command; its disposition is not
                // part of the result.
                if (completed)
                    RefreshFromRegistryChange();
                return completed;
            case "settings":
                ProcessService.OpenShellTarget($"ms-settings:appsfeatures-app?{PackageFamilyName}");
                return true;
            case "terminate":
                ProcessStopResult result = await this.StopAppProcessesAsync(
                    ProcessService.GetExecutableStopTargets(ProcessControlExecutable!), ProcessStopMode.Forceful, ct);
                // Finding no running process counts as success, as does stopping all that matched.
                return result.NothingMatched || result.AllStopped;
            default:
                throw new ArgumentOutOfRangeException(nameof(actionId), actionId, null);
        }
    }

    /// <summary>
    /// A missing installer counts as not running as the current user, so a machine-wide non-MSIX
    /// entry without one needs elevation.
    /// </summary>
    private bool RequiresAdministrator => !IsMsix && !IsCurrentUser && SoftwareInstaller?.InstallOptions.RunAsCurrentUser != true;

    private async Task<bool> RunRegisteredCommandAsync(
        UninstallMode mode,
        bool silent,
        AdministratorAccessResolution? administratorAccess,
        CancellationToken ct)
    {
        // Monitoring is off while the command runs, so registry changes the command itself causes
        // are not treated as outside changes.
        IsMonitoringEnabled = false;
        try
        {
            // An MSIX package registers no uninstaller: the current user's deployment removes it.
            if (IsMsix && mode == UninstallMode.Uninstall)
                return await Ioc.Default.GetRequiredService<ICurrentUserMsixDeployment>().RemoveAsync(PackageFamilyName!, ct);

            // The privileged host is used only when access was resolved and elevation is needed;
            // with no access given, even machine-wide entries run directly below.
            if (administratorAccess is not null && RequiresAdministrator)
            {
                if (administratorAccess.Cancelled)
                    return false;

                // Modify and Repair map to their own kinds and every other mode to uninstall; the
                // target is named by registry key and display name, and a row without a catalog
                // installer sends an empty package id.
                var spec = new PrivilegedOperationSpec(
                    SoftwareInstaller?.PackageUid ?? Guid.Empty,
                    mode switch
                    {
                        UninstallMode.Modify => PrivilegedOperationKind.ModifyPackage,
                        UninstallMode.Repair => PrivilegedOperationKind.RepairPackage,
                        _ => PrivilegedOperationKind.UninstallPackage
                    },
                    string.Empty,
                    new ArtifactHash("NONE", string.Empty),
                    string.Empty,
                    Array.Empty<string>(),
                    null,
                    InstallScopeType.Machine,
                    administratorAccess.HostLifetime,
                    false,
                    null,
                    !silent,
                    new RegisteredMaintenanceTarget(RegKeyString, DisplayName));
                PrivilegedExecutionResult result = await Ioc.Default.GetRequiredService<IPrivilegedOperationClient>()
                    .ExecuteAsync(spec, ct);
                // Any outcome other than Succeeded is logged at debug level and reported as
                // failure.
                if (result.Outcome != PrivilegedExecutionOutcome.Succeeded)
                {
                    AppRowReporting.Debug(this, $"{mode} through the privileged host: {result.Outcome} {result.Error}");
                    return false;
                }
                // The restart flag is only ever set here, never cleared, so an earlier pending
                // restart survives.
                RestartRequired |= IsRestartExitCode(result.ExitCode);
                // The local app data is saved only after a successful run.
                LocalAppService.Save();
                return true;
            }

            // Takes the command line the entry registered for this mode and silent choice.
            string? fileName = this.GetUninstallExecInfo(mode, silent, null, false, out string? arguments, out _);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                AppRowReporting.Debug(this, $"No registered {mode} command.");
                return false;
            }

            ProcessResult processResult = await ProcessService.RunAsync(
                new ProcessRequest { FileName = fileName, Arguments = arguments }, ct);
            // Only a normal exit with code 0, 1641 or 3010 succeeds; an exit with code 1, for
            // example, logs and returns false.
            if (processResult.Outcome != ProcessOutcome.Exited || processResult.ExitCode is not (0 or 1641 or 3010))
            {
                AppRowReporting.Debug(this, $"{mode} command ended: {processResult.Outcome} {processResult.ExitCode}");
                return false;
            }
            RestartRequired |= IsRestartExitCode(processResult.ExitCode);
            LocalAppService.Save();
            return true;
        }
        finally
        {
            // Monitoring is switched back on whether the command succeeded, failed or threw.
            IsMonitoringEnabled = true;
        }
    }

    /// <summary>1641 and 3010 are the Windows Installer codes for a restart started or needed.</summary>
    private static bool IsRestartExitCode(int? exitCode) => exitCode is 1641 or 3010;

    #endregion

    #region Staging copies

    public override AppModelBase CreateDetachedStagingCopy()
    {
        // The base copy is cast back, so base.CreateDetachedStagingCopy must return an instance of
        // this type.
        var copy = (InstalledAppViewModel)base.CreateDetachedStagingCopy();
        // The copy's chrome and tracker are bound to the copy's own callbacks, so notifications
        // raised on the copy never reach the original row.
        copy._chrome = _chrome.CreateDetachedCopy(copy.OnPropertyChanged, copy.OnSubmissionChanged);
        copy._installObservation = _installObservation.CreateDetachedCopy(copy, copy.ObserveInstall);
        return copy;
    }

    protected override void ApplyDetachedStagingOutcomeCore(AppModelBase staged, bool applyUpdatePresentation, bool applyCatalogState)
    {
        // The base applies the staged values first, then the chrome state is taken from the staged
        // row.
        base.ApplyDetachedStagingOutcomeCore(staged, applyUpdatePresentation, applyCatalogState);
        if (staged is InstalledAppViewModel stagedRow)
        {
            _chrome.CopyStagingOutcomeFrom(stagedRow._chrome);
            // The submission field is assigned directly, bypassing the setter, so no submission
            // notification is raised at this point.
            if (applyCatalogState)
                _submission = stagedRow._submission;
        }
    }

    #endregion

    /// <summary>
    /// Only the real row detaches its chrome; the staging copy's chrome never subscribed, so it has
    /// nothing to release.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        // A staging copy shares nothing it must release: its chrome never subscribed.
        if (disposing && !IsDetachedStagingCopy)
            _chrome.Detach();
        base.Dispose(disposing);
    }
}
