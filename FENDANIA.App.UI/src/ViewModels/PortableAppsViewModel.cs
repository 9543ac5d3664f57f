using System.Collections;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using ZalnoRia.Core;
using ZalnoRia.Core.Common;
using ZalnoRia.Core.Common.Json;
using ZalnoRia.Core.WPF;
using ZalnoRia.Core.WPF.Localization;
using ZalnoRia.InstalledApps;
using ZalnoRia.InstalledApps.Models;
using ZalnoRia.InstalledApps.Services;
using FENDANIA.App.Models;
using FENDANIA.App.UI.Diagnostics;
using FENDANIA.App.UI.Operations;
using FENDANIA.App.UI.Presentation;
using FENDANIA.App.UI.Services;
using FENDANIA.Models.Shared;
using FENDANIA.PrivilegedOperations;

namespace FENDANIA.App.UI.ViewModels;

/// <summary>
/// Portable-programs screen: scans the portable apps folder (and the include paths) for
/// executables, checks them for updates like the installed list, opens them on double-click and
/// creates shortcuts for the checked apps. Removing an app deletes its executable.
/// </summary>
public class PortableAppsViewModel : UpdateAppsViewModelBase<PortableAppViewModel>, IPortableAppsViewModel
{
    private readonly IAppPackageApplyService _applyService;
    private readonly AsyncGate _noDeferral = new();
    private DateTime? _lastUpdateCheck;
    private bool _isMonitoringEnabled;

    public PortableAppsViewModel(IPortableAppsRepository repository,
        ILoggerFactory logger,
        SettingsModel settings,
        IAppPackageFetchService fetchService,
        IAppPackageApplyService applyService,
        IAppUpdatesService appUpdateService,
        SWInstallsCacheService swInstallsCacheModel,
        IForegroundOperationRunner foregroundOperationRunner,
        IStatusPresenter? statusPresenter = null)
        : base(logger.CreateLogger<PortableAppsViewModel>(),
            settings,
            fetchService,
            appUpdateService,
            swInstallsCacheModel,
            foregroundOperationRunner,
            statusPresenter)
    {
        _applyService = applyService;
        Repository = repository;
        Repository.BlackListAppNames = new List<string> { "QuickInstaller*" };
        CachedAppsFilePath = Path.Combine(AppVariables.AppTempFolder, "PortableAppsList.json");

        DoubleClickCommand = new RelayCommand<PortableAppViewModel>(OpenApp, app => app is { IsBusy: false });
        CreateCheckedAppsShortcutCommand = new RelayCommand<string>(CreateCheckedAppsShortcut, _ => CheckedApps.Count > 0);

        GetViewSettings();
    }

    public IPortableAppsRepository Repository { get; }

    /// <summary>
    /// The portable screen has no saved slot in the view settings, so its search and filter last
    /// for the session only.
    /// </summary>
    public InstalledAppsViewSettings ViewSettings { get; } = new();

    public RelayCommand<PortableAppViewModel> DoubleClickCommand { get; }

    public RelayCommand<string> CreateCheckedAppsShortcutCommand { get; }

    public override string CachedAppsFilePath { get; }

    public override bool UseLocalCache => Settings.PortableUseCache;

    public override bool HideRelatedApps => false;

    public override DateTime? LastUpdateCheck
    {
        get => _lastUpdateCheck;
        set => SetProperty(ref _lastUpdateCheck, value);
    }

    /// <summary>
    /// Portable apps have no registry source to watch; the flag is kept for the rows.
    /// </summary>
    public override bool IsMonitoringEnabled
    {
        get => _isMonitoringEnabled;
        set => SetProperty(ref _isMonitoringEnabled, value);
    }

    protected override void GetViewSettings()
    {
        SearchText = ViewSettings.SearchText ?? string.Empty;
        ViewSettings.SearchText = string.Empty;
        SelectedAppsFilter = (AppsFilterType)ViewSettings.FilterAppType;
    }

    protected override void OnGotLocalApps()
    {
    }

    /// <summary>
    /// Nothing reconciles the portable list in the background, so a deferral only has to be
    /// disposable.
    /// </summary>
    public override ValueTask<IAsyncDisposable> DeferChangesAsync(
        AppMutationReason reason,
        CancellationToken cancellationToken)
        => ValueTask.FromResult<IAsyncDisposable>(_noDeferral);

    protected override ForegroundOperationDefinition CreateRefreshOperationDefinition()
        => CreateScanOperationDefinition("PortableApps.Scan", "PortableApps.Scanning", "PortableApps.ScanCompletedFormat");

    /// <summary>
    /// Scans the portable apps folder and the include paths (the exclude paths are skipped) and
    /// replaces the list once the scan is complete.
    /// </summary>
    public override async Task OnScanAppsAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        Logger.LogDebug("Scanning portable applications...");
        IsViewRefreshed = false;
        string? selectedDisplayName = SelectedApp?.DisplayName;

        Repository.ExcludedList = SplitPaths(Settings.PortableAppsExcludePaths);
        Repository.ResetIncludedList();
        Repository.IncludeList.AddRange(SplitPaths(Settings.PortableAppsIncludePaths));

        List<PortableApp> portableApps = await Task.Run(() =>
        {
            List<PortableApp> found = Directory.Exists(Settings.ActualPortableAppsLocation)
                ? Repository.GetPortableAppsFromFolder(Settings.ActualPortableAppsLocation, true, ct)
                : [];
            foreach (string includePath in Repository.IncludeList.Where(Directory.Exists))
                found.AddRange(Repository.GetPortableAppsFromFolder(includePath, true, ct)
                    .Where(app => !found.Any(x => x.InstallExecutable.EqualsX(app.InstallExecutable))).ToList());
            return found;
        }, ct);

        List<PortableAppViewModel> preparedApps = new(portableApps.Count);
        foreach (PortableApp portableApp in portableApps)
        {
            ct.ThrowIfCancellationRequested();
            var app = new PortableAppViewModel(this);
            portableApp.CopyProperties(app);
            AddNewApp(preparedApps, app);
        }

        List<PortableAppViewModel> replacedApps = [.. Apps];
        SetApps(preparedApps, Settings.AutoSortAppsByUpdates, false, AppsViewportDisposition.Preserve);
        foreach (PortableAppViewModel replacedApp in replacedApps.Where(row => !Apps.Contains(row)))
            replacedApp.Dispose();

        if (!string.IsNullOrEmpty(selectedDisplayName))
            SelectedApp = Apps.FirstOrDefault(x => x.DisplayName == selectedDisplayName);
        IsViewRefreshed = true;

        Logger.LogInformation("Scanning portable applications completed: {ApplicationCount}", Apps.Count);
    }

    /// <summary>
    /// The cache holds each row's model values; new rows take them over as a scan's apps do.
    /// </summary>
    protected override List<PortableAppViewModel>? ReadCachedApps(string cachedAppsFilePath)
        => JsonFileHelper.ReadJsonFile<List<PortableAppModel>>(cachedAppsFilePath)?
            .Select(cached =>
            {
                var app = new PortableAppViewModel(this);
                cached.CopyProperties(app);
                return app;
            })
            .ToList();

    private static List<string> SplitPaths(string? paths)
        => (paths ?? string.Empty).Split([';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();

    protected override void AddNewApp(IList appModels, PortableAppViewModel app)
    {
        if (string.IsNullOrEmpty(app.InstallExecutable))
        {
            Logger.LogDebug("Skipped adding {AppDisplayName}, executable does not exist.", app.AppDisplayName);
            return;
        }

        AttachRememberedState([app]);
        if (!appModels.Contains(app))
            appModels.Add(app);

        app.SetAppIcon();
        app.RaiseCanExecuteCommands();
    }

    protected override void AddNewUpdates(List<PortableAppViewModel> appsList)
    {
    }

    protected override void OnCheckedAppsChange()
    {
        base.OnCheckedAppsChange();
        CreateCheckedAppsShortcutCommand?.NotifyCanExecuteChanged();
    }

    // Portable lists make no system restore point; the batch logs this and goes on.
    protected override Task<PrivilegedExecutionResult> CreateUpdateSystemRestorePointAsync(AdministratorAccessResolution access, CancellationToken cancellationToken)
        => Task.FromResult(new PrivilegedExecutionResult(PrivilegedExecutionOutcome.Unsupported, null, "Portable apps have no system restore point."));

    #region Install and uninstall

    protected override Task<bool> InstallAsync(PortableAppViewModel app, bool silent, CancellationToken ct)
        => _applyService.CopyOrExtractAsync(app, GetCatalogExecPath(app), CreateUpdateInstallOptions(app, silent), ct);

    protected override Task<AppPackageApplyPreparation> PrepareUpdateInstallAsync(
        PortableAppViewModel app,
        bool silent,
        Guid foregroundOperationId,
        CancellationToken ct)
        => _applyService.PrepareCopyOrExtractAsync(app, GetCatalogExecPath(app), CreateUpdateInstallOptions(app, silent), ct);

    /// <summary>
    /// A portable update copies files into the user's folder, so no administrator access is passed.
    /// </summary>
    protected override Task<AppPackageApplyResult> ApplyPreparedUpdateInstallAsync(
        PortableAppViewModel app,
        AppPackageApplyPreparation preparation,
        AdministratorAccessResolution administratorAccess,
        CancellationToken ct)
        => _applyService.ApplyPreparedAsync(preparation, null, ct);

    /// <summary>
    /// The update goes into the folder the app already lives in; the catalog's executable path is
    /// relative to that folder.
    /// </summary>
    private SWInstallOptions CreateUpdateInstallOptions(PortableAppViewModel app, bool silent)
    {
        SWInstaller sw = app.SoftwareInstaller
            ?? throw new InvalidOperationException("Installer metadata is unavailable.");
        sw.InstallOptions.ExtractToFolder = app.InstallLocation;
        string downloadFileName = sw.GetDownloadFileName(Settings.DownloadLocation);
        return new SWInstallOptions(downloadFileName, silent, false, true, app.InstallExecutable!, false, Settings);
    }

    private static string GetCatalogExecPath(PortableAppViewModel app)
        => app.SoftwareInstaller?.ExecPath ?? Path.GetFileName(app.InstallExecutable!);

    protected override async Task<AppRemovalResult> UninstallAppAsync(
        PortableAppViewModel app,
        UninstallMode uninstallMode,
        string? optionId,
        AppOperationSession operation,
        AdministratorAccessResolution administratorAccess,
        bool isBatch,
        CancellationToken cancellationToken)
    {
        bool completed = await app.UninstallAppAsync(
            optionId == OperationBatchReviewOptionIds.Permanent ? PortableRemovalDisposition.Permanent : PortableRemovalDisposition.RecycleBin,
            cancellationToken);
        if (completed)
            RemoveApp(app, true);
        return completed ? AppRemovalResult.Completed : AppRemovalResult.FailedOrUnverified;
    }

    /// <summary>
    /// Deleting a file from the portable folder never needs elevation.
    /// </summary>
    protected override bool RequiresAdministratorRemoval(PortableAppViewModel app) => false;

    #endregion

    #region Open and shortcuts

    private void OpenApp(PortableAppViewModel? app)
    {
        if (app is null)
            return;
        _ = app.RunInstallExecutableCommand.ExecuteAsync(true);
    }

    /// <summary>
    /// "Desktop" and "StartMenu" name the user's folders; an empty value takes the folder chosen in
    /// the settings (the desktop when none is chosen); anything else is taken as a folder path.
    /// </summary>
    public string GetShortcutDestinationFolder(string destShortcutFolder)
    {
        if (string.IsNullOrWhiteSpace(destShortcutFolder))
            destShortcutFolder = Settings.PortableCreateShortcutLocation;

        return destShortcutFolder switch
        {
            null or "" or "Desktop" => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "StartMenu" => Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            _ => destShortcutFolder
        };
    }

    private void CreateCheckedAppsShortcut(string? destShortcutFolder)
    {
        string folder = GetShortcutDestinationFolder(destShortcutFolder ?? string.Empty);
        int created = 0;
        foreach (PortableAppViewModel app in CheckedApps.Where(x => !string.IsNullOrEmpty(x.InstallExecutable)))
        {
            try
            {
                Directory.CreateDirectory(folder);
                string linkFile = Path.Combine(folder,
                    $"{(app.DisplayName ?? Path.GetFileNameWithoutExtension(app.InstallExecutable)).ReplaceIllegalFileNameChars('_')}.lnk");
                CreateShortcut(linkFile, app.InstallExecutable!, app.InstallLocation);
                created++;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Creating the shortcut for {App} failed.", app.AppLogIdentity);
                AppRowReporting.SetError(app, Loc.Get("PortableApps.ShortcutNotCreated"), ex.Message);
            }
        }

        Logger.LogInformation("Created {Count} portable app shortcuts in {Folder}.", created, folder);
    }

    /// <summary>
    /// Writes the .lnk file through the Windows Script Host shell object.
    /// </summary>
    private static void CreateShortcut(string linkFile, string targetPath, string? workingDirectory)
    {
        Type shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new PlatformNotSupportedException("WScript.Shell is not available.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic shortcut = shell.CreateShortcut(linkFile);
        shortcut.TargetPath = targetPath;
        shortcut.WorkingDirectory = workingDirectory ?? Path.GetDirectoryName(targetPath);
        shortcut.IconLocation = targetPath + ",0";
        shortcut.Save();
    }

    #endregion

    /// <summary>
    /// The deferral handed out by <see cref="DeferChangesAsync"/>; disposing it ends nothing.
    /// </summary>
    private sealed class AsyncGate : IAsyncDisposable
    {
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
