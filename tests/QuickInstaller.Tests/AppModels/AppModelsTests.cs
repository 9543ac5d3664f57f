/*
 * Tests for the app models: how an installed or portable app picks an update installer and decides
 * whether an update is ignored, how update rows are ordered, how a package status layers a running
 * operation and a pending restart over the update verdict, how apps and installers export to CSV,
 * how per-app settings persist across starts of one boot, and how the list synchronizer merges
 * change notices. Most inputs are built in memory; the export and settings tests write real files
 * and delete them in a finally block.
 */
using System.Reflection;
using System.Text.Json;
using FENDANIA.App.Models;
using FENDANIA.Models.Shared;
using ZalnoRia.Core.Common.Json;

namespace QuickInstaller.Tests.AppModels;

[TestClass]
public sealed class UpdateMatchingTests
{
    /// <summary>
    /// Builds a portable installer with the same name and maker as the app from App, so only
    /// version, platform flags, beta flag and language differ between candidates; lcid 0 is the
    /// default and, as the first test shows, still matches an app set to language 1033.
    /// </summary>
    private static SWInstaller Installer(string version, InstallPlatformType platforms = InstallPlatformType.x64, bool beta = false, short lcid = 0) =>
        new("Tool", "Maker", version) { Platforms = platforms, IsBeta = beta, LCID = lcid, IsPortable = true };

    /// <summary>
    /// An x64 app with language 1033, the baseline every candidate installer is matched against.
    /// </summary>
    private static PortableAppModel App(string version) => new("Tool", "Maker", version) { Platform = ZalnoRia.InstalledApps.PlatformType.x64, Language = 1033 };

    [TestMethod]
    public void The_match_is_the_newest_stable_installer_for_the_apps_platform_and_language()
    {
        // Of the four, 2.5 is dropped by its x86 platform and 2.4 by its language 1031, which
        // leaves stable 2.0 and beta 3.0 as the only candidates.
        var updates = new[] { Installer("2.0"), Installer("3.0", beta: true), Installer("2.5", InstallPlatformType.x86), Installer("2.4", lcid: 1031) };

        // Without betas the newest stable candidate, 2.0, wins; with betas the newer beta 3.0 is
        // chosen.
        App("1.0").GetUpdateMatch(updates, includeBetas: false)!.AppDisplayVersion.ShouldBe("2.0");
        App("1.0").GetUpdateMatch(updates, includeBetas: true)!.AppDisplayVersion.ShouldBe("3.0");
    }

    [TestMethod]
    public void A_newer_beta_is_taken_when_no_stable_release_reaches_the_installed_version()
    {
        // Installed 2.5 is already above the only stable release 2.0, so the beta 3.0 is returned
        // even though includeBetas is false.
        App("2.5").GetUpdateMatch([Installer("2.0"), Installer("3.0", beta: true)], includeBetas: false)!.AppDisplayVersion.ShouldBe("3.0");
    }

    [TestMethod]
    public void Ignore_rules_follow_the_kind_of_update()
    {
        // DisplayVersion 1.0 against installer 1.1 gives an update for the ignore rules to act on;
        // the update kind is set by hand on the next line.
        var app = new InstalledAppModel { AppName = "Tool", DisplayVersion = "1.0", SoftwareInstaller = Installer("1.1") };
        app.SoftwareInstaller.UpdateKind = UpdateKind.Minor;
        app.AppSettings = new LocalAppSettings { IgnoreUpdate = new IgnoreUpdate { IgnoreType = IgnoreVersionType.UntilNextMajor } };
        // A minor update stays hidden while the user ignores updates until the next major release.
        app.IsIgnored().ShouldBeTrue();

        app.AppSettings.IgnoreUpdate.IgnoreType = IgnoreVersionType.UntilNextMinor;
        // Ignoring until the next minor release does not cover a minor update, so the app is no
        // longer ignored.
        app.IsIgnored().ShouldBeFalse();

        app.SoftwareInstaller.UpdateKind = UpdateKind.Unknown;
        app.AppSettings.IgnoreUpdate.IgnoreType = IgnoreVersionType.All;
        // An ignore of type All hides the update even when its kind is Unknown.
        app.IsIgnored().ShouldBeTrue();
    }
}

[TestClass]
public sealed class UpdateOrderingTests
{
    [TestMethod]
    public void Rows_sort_by_name_then_newest_version_and_updates_come_first_by_status()
    {
        // The two alpha rows differ only in letter case, so they sort as one name group ordered by
        // version.
        var beta = new PortableAppModel("beta", "m", "1.0");
        var alphaOld = new PortableAppModel("Alpha", "m", "1.0");
        var alphaNew = new PortableAppModel("alpha", "m", "2.0");
        var gamma = new PortableAppModel("gamma", "m", "1.0") { IsMajorUpdate = true };

        // By name alone: alpha 2.0 comes before Alpha 1.0 (newest version first within one name,
        // case ignored), then beta, then gamma.
        UpdateAppsOrdering.Order([beta, gamma, alphaOld, alphaNew], byStatus: false)
            .ShouldBe([alphaNew, alphaOld, beta, gamma]);
        // With byStatus set, gamma's major update puts it ahead of the rows without an update.
        UpdateAppsOrdering.Order([beta, gamma, alphaOld, alphaNew], byStatus: true)[0].ShouldBe(gamma);
        // Descending names put beta before Alpha.
        UpdateAppsOrdering.Order([beta, alphaOld], byStatus: false, appNameDirection: UpdateAppsAppNameSortDirection.Descending)
            .ShouldBe([beta, alphaOld]);
    }

    [TestMethod]
    public void Confirmed_batch_rows_take_their_rank_within_the_confirmed_slots()
    {
        var a = new PortableAppModel("a", "m", "1.0");
        var b = new PortableAppModel("b", "m", "1.0");
        var c = new PortableAppModel("c", "m", "1.0");
        var d = new PortableAppModel("d", "m", "1.0");

        // The rank function gives d 0 and b 1 and leaves a and c unranked. In name order the rows
        // sit a, b, c, d; the ranked rows b and d hold slots 1 and 3, and those slots are refilled
        // in rank order, d then b, while a and c keep slots 0 and 2, giving a, d, c, b.
        UpdateAppsOrdering.Order([a, b, c, d], byStatus: true, app => app == d ? 0 : app == b ? 1 : null)
            .ShouldBe([a, d, c, b]);
    }
}

[TestClass]
public sealed class AppStatusTests
{
    [TestMethod]
    public void A_pending_restart_outranks_a_running_operation_which_outranks_the_update_verdict()
    {
        var status = new SWStatusModel();
        status.Status = SWPackageStatus.MinorUpdateAvailable;
        // A running operation overrides the stored update verdict and supplies its own status
        // text.
        status.SetStatus(SWPackageStatus.Processing, "Installing");
        status.Status.ShouldBe(SWPackageStatus.Processing);
        status.StatusText.ShouldBe("Installing");

        // Setting RestartRequired while the operation is still running shows RestartRequired, so a
        // pending restart ranks above the operation.
        status.Status = SWPackageStatus.RestartRequired;
        status.Status.ShouldBe(SWPackageStatus.RestartRequired);

        // Clearing both the restart and the operation brings back the MinorUpdateAvailable verdict
        // set at the start, which also counts as a successful update check.
        status.SetPendingRestart(false);
        status.SetOperation(AppOperationState.None);
        status.Status.ShouldBe(SWPackageStatus.MinorUpdateAvailable);
        status.HasSuccessfulUpdateCheck.ShouldBeTrue();
    }

    [TestMethod]
    public void An_invalidated_check_keeps_the_verdict_but_marks_it_stale()
    {
        var app = new PortableAppModel("Tool", "Maker", "1.0");
        app.SWStatus.Status = SWPackageStatus.UpToDate;

        // Marking the apps not checked keeps the last verdict visible but flags it stale and
        // withdraws the successful-check flag.
        new[] { app }.SetStatusNotChecked();

        app.SWStatus.IsUpdateVerdictStale.ShouldBeTrue();
        app.SWStatus.HasSuccessfulUpdateCheck.ShouldBeFalse();
        app.SWStatus.Status.ShouldBe(SWPackageStatus.UpToDate);
    }
}

[TestClass]
public sealed class AppListExportTests
{
    [TestMethod]
    public void Each_app_and_catalog_installer_becomes_one_csv_line()
    {
        // A unique temp file name per run, so separate runs never share a file.
        var file = Path.Combine(Path.GetTempPath(), $"qi-export-{Guid.NewGuid():N}.csv");
        try
        {
            var app = new PortableAppModel("Tool", "Maker", "1.2") { Language = 1033 };
            var installer = new SWInstaller("Other", "Vendor", "3.0") { LCID = 1031, Platforms = InstallPlatformType.x86, InstallScope = InstallScopeType.User };

            // Writes an app row and an installer row, then appends the app row again; append: true
            // must keep the two lines already in the file.
            new object[] { app, installer }.ExportListToCsv(file, append: false);
            new object[] { app }.ExportListToCsv(file, append: true);

            // App and installer rows share one column layout; the installer leaves the sixth
            // column empty where the app writes False, and every row ends with an empty quoted
            // field.
            File.ReadAllLines(file).ShouldBe([
                "\"Tool\",\"1.2\",\"Maker\",1033,x86,False,False,True,False,\"\"",
                "\"Other\",\"3.0\",\"Vendor\",1031,x86,,True,False,False,\"\"",
                "\"Tool\",\"1.2\",\"Maker\",1033,x86,False,False,True,False,\"\""]);
            // An item of another type, here a plain string, is refused with NotSupportedException.
            Should.Throw<NotSupportedException>(() => new object[] { "text" }.ExportListToCsv(file, append: false));
        }
        finally
        {
            File.Delete(file);
        }
    }
}

/// <summary>
/// Runs alone because it changes a process-wide environment variable and the static LocalAppService
/// state that other tests could observe.
/// </summary>
[TestClass]
[DoNotParallelize]
public sealed class LocalAppSettingsTests
{
    [TestMethod]
    public void Settings_persist_and_restart_flags_clear_only_after_a_reboot()
    {
        var instance = $"test-{Guid.NewGuid():N}";
        // The previous value is kept so the finally block can restore it for the rest of the
        // process.
        var previous = Environment.GetEnvironmentVariable("QUICKINSTALLER_E2E_INSTANCE");
        Environment.SetEnvironmentVariable("QUICKINSTALLER_E2E_INSTANCE", instance);
        // Read after the instance variable is set; the test writes its settings file here and
        // deletes the whole folder at the end.
        var folder = AppVariables.AppUserLocalStorageFolder;
        try
        {
            // Written before the service first loads: an app waiting for a restart, seen before this boot.
            Directory.CreateDirectory(folder);
            // A boot time a year back lies before the current boot, so the loader must treat the
            // stored restart flag as already satisfied.
            var before = new LocalAppsSettings
            {
                SystemBootTime = DateTime.Now.AddYears(-1),
                Apps = [new LocalAppSettings { AppName = "Waiting", RestartRequired = true }]
            };
            File.WriteAllText(Path.Combine(folder, "LocalAppSettings.json"), JsonSerializer.Serialize(before, JsonHelper.DefaultJsonSerializer));

            // First access to AppsSettings loads the file written above: the restart flag of the
            // waiting app is cleared and the boot time is replaced by a current estimate well
            // after the year-old one.
            LocalAppService.AppsSettings.Apps.Single().RestartRequired.ShouldBeFalse();
            LocalAppService.AppsSettings.SystemBootTime!.Value.ShouldBeGreaterThan(DateTime.Now.AddYears(-1).AddDays(1));

            // Constructing the model gives it a settings entry with an IgnoreUpdate object, which
            // Save writes out, as the Tool entry in the reloaded file shows.
            var app = new PortableAppModel("Tool", "Maker", "1.0");
            app.RestartRequired = true;
            app.AppSettings!.IgnoreUpdate!.IgnoreType = IgnoreVersionType.All;
            LocalAppService.Save();

            var saved = JsonSerializer.Deserialize<LocalAppsSettings>(File.ReadAllText(LocalAppService.AppSettingsFile), JsonHelper.DefaultJsonSerializer)!;
            var entry = saved.Apps.Single(x => x.AppName == "Tool");
            entry.RestartRequired.ShouldBeTrue();
            entry.IgnoreUpdate!.IgnoreType.ShouldBe(IgnoreVersionType.All);
            // The saved boot time is the one the service worked out on load, not the stale value
            // from the old file.
            saved.SystemBootTime.ShouldBe(LocalAppService.AppsSettings.SystemBootTime);

            // The next start in the same boot: its estimate lies a little later than the one saved.
            saved.SystemBootTime = saved.SystemBootTime!.Value.AddSeconds(-5);
            File.WriteAllText(LocalAppService.AppSettingsFile, JsonSerializer.Serialize(saved, JsonHelper.DefaultJsonSerializer));
            // Refresh is private and static, so it is called through reflection to reload the file
            // the way a new start would.
            typeof(LocalAppService).GetMethod("Refresh", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
            // The restart flag survives because a boot time only seconds away counts as the same
            // boot.
            LocalAppService.AppsSettings.Apps.Single(x => x.AppName == "Tool").RestartRequired.ShouldBeTrue();
        }
        finally
        {
            Environment.SetEnvironmentVariable("QUICKINSTALLER_E2E_INSTANCE", previous);
            Directory.Delete(folder, true);
        }
    }
}

[TestClass]
public sealed class AppListSynchronizerTests
{
    /// <summary>
    /// Counts captures and holds the first one open until the test releases it, so notices can
    /// arrive while a pass is running; Source is what each capture returns and Committed records
    /// what each pass commits.
    /// </summary>
    private sealed class CountingAdapter : IAppListSyncAdapter<int>
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps SetResult from running the awaiting continuation
        /// inline on the caller's thread.
        /// </summary>
        public readonly TaskCompletionSource FirstCaptureEntered = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource ReleaseFirstCapture = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public int Captures;
        public int Source;
        public readonly List<int> Committed = [];

        public async Task<int> CaptureAsync(int committedSnapshot, bool hasCommittedSnapshot, bool fullSync, CancellationToken cancellationToken)
        {
            // Only the capture whose increment returns 1, the first, waits for release; later
            // captures return at once.
            if (Interlocked.Increment(ref Captures) == 1)
            {
                FirstCaptureEntered.TrySetResult();
                await ReleaseFirstCapture.Task;
            }
            // Volatile.Read picks up the test's later write of Source made from another thread.
            return Volatile.Read(ref Source);
        }

        public Task ApplyAsync(int committedSnapshot, bool hasCommittedSnapshot, int capturedSnapshot, bool fullSync, CancellationToken cancellationToken) => Task.CompletedTask;

        public Task OnCommittedAsync(long revision, int committedSnapshot, CancellationToken cancellationToken)
        {
            // Locked because commits run on whatever thread the synchronizer uses while the test
            // reads the list.
            lock (Committed) Committed.Add(committedSnapshot);
            return Task.CompletedTask;
        }
    }

    [TestMethod]
    public async Task Notices_during_a_pass_merge_into_one_more_pass_that_sees_the_latest_source()
    {
        var adapter = new CountingAdapter();
        await using var synchronizer = new AppListSynchronizer<int>(adapter);

        synchronizer.NotifySourceDirty();
        // Waits until the first pass is inside its capture, so the notices below arrive during
        // that pass.
        await adapter.FirstCaptureEntered.Task.WaitAsync(TimeSpan.FromSeconds(10));
        adapter.Source = 3;
        // Three notices during one pass, sent after Source changed to 3.
        synchronizer.NotifySourceDirty();
        synchronizer.NotifySourceDirty();
        synchronizer.NotifySourceDirty();
        adapter.ReleaseFirstCapture.SetResult();
        // Flush waits until no pass is pending; exactly two captures means the three notices
        // merged into one extra pass, which read 3.
        await synchronizer.FlushAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10));

        adapter.Captures.ShouldBe(2);
        adapter.Committed.Last().ShouldBe(3);
    }

    [TestMethod]
    public async Task Changes_inside_a_deferral_scope_run_once_when_it_is_released()
    {
        var adapter = new CountingAdapter();
        // Released up front so no capture blocks in this test.
        adapter.ReleaseFirstCapture.SetResult();
        await using var synchronizer = new AppListSynchronizer<int>(adapter);

        // While the scope is held, dirty notices are recorded but no pass runs.
        var scope = await synchronizer.DeferChangesAsync(AppMutationReason.BatchOperation, CancellationToken.None);
        synchronizer.NotifySourceDirty();
        synchronizer.NotifySourceDirty();
        // Gives a pass time to start if deferral did not hold; zero captures afterwards shows none
        // ran.
        await Task.Delay(100);
        adapter.Captures.ShouldBe(0);

        // Releasing the scope starts a single pass covering both notices.
        await scope.DisposeAsync();
        await synchronizer.FlushAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10));
        adapter.Captures.ShouldBe(1);
    }
}
