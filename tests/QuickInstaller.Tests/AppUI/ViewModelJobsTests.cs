/*
 * Three groups of app-side tests. The first runs an install observation on a portable row: a
 * tracker captures a snapshot and then polls through injected refresh and delay delegates until
 * the executable's version differs. The second checks that browse queries compare their category
 * lists by content and order. The third starts an in-process service on a loopback port and
 * submits feedback with a log bundle built from a temporary folder. It checks which files are
 * chosen, how long content is cut, and that a refused report throws.
 */
using FENDANIA.App.Models;
using FENDANIA.App.UI.Diagnostics;
using FENDANIA.App.UI.ViewModels;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using QuickInstaller.Service;
using ZalnoRia.Core.Common;

namespace QuickInstaller.Tests.AppUI;

[TestClass]
public sealed class InstallObservationTests
{
    /// <summary>
    /// The portable row's install observation on the model it is built on: FENDANIA.App.UI's rows and pages
    /// implement IBusyModel, whose WPF Visibility members keep them from loading on Linux.
    /// </summary>
    private sealed class PortableRow : PortableAppModel, IAppRowViewModel
    {
        /// <summary>
        /// Host, settings and feedback members return null! or fixed values. null! only silences
        /// nullable warnings and gives no object, so any path that reaches them here gets null.
        /// </summary>
        public IAppRowHost Host => null!;
        /// <summary>
        /// The null-forgiving operator does not guard anything: a row without an executable returns
        /// null here.
        /// </summary>
        public string AppLogIdentity => InstallExecutable!;
        public string CatalogInstallerInstallDirectory => InstallLocation!;
        public int CatalogInstallerLocaleId => Language;
        public SettingsModel RowSettings => null!;
        public SettingsModel FeedbackSettings => null!;
        public bool RequiresLocalFeedbackCheck => true;
        public IAppRowHost FeedbackHost => null!;
        public (string UrlData, string Body) CreateFeedbackData(SWInstaller installer) => default;
        public bool HandlesFeedbackFailureOnRow => true;
        public ILogger SoftwarePageLogger => NullLogger.Instance;
        public PackageExecutionContext? ExecutionContext => null;
        public bool IsBusy { get; set; }

        // As PortableAppViewModel observes and refreshes its executable.
        public InstallObservation Observe() => InstallObservation.From(this, File.Exists(InstallExecutable));

        /// <summary>
        /// The row refreshes by rereading version info from the file on disk, so replacing the file
        /// changes ExecutableVersionInfo on the next call. It finishes synchronously and ignores
        /// the token.
        /// </summary>
        public Task RefreshAppValuesAsync(CancellationToken cancellationToken)
        {
            // A null InstallExecutable makes ExecutableVersionInfo null through ?. instead of
            // throwing.
            ExecutableVersionInfo = InstallExecutable?.GetVersionInfo();
            return Task.CompletedTask;
        }
    }

    [TestMethod]
    public async Task A_captured_install_whose_version_changes_is_verified_and_an_unchanged_one_is_not()
    {
        var folder = Directory.CreateTempSubdirectory("qi-observe-").FullName;
        try
        {
            var exe = Path.Combine(folder, "Tool.exe");
            // A real assembly serves as the executable so it has version info. Overwriting it
            // later with another assembly gives the tracker a different file to observe.
            File.Copy(typeof(SettingsModel).Assembly.Location, exe);
            var row = new PortableRow { InstallExecutable = exe };
            // Setting MinorUpdateAvailable before Completed leaves an UpdateState that the later
            // status does not clear, as the tuple assertion below requires.
            row.SWStatus.SetStatus(SWPackageStatus.MinorUpdateAvailable);
            row.SWStatus.SetStatus(SWPackageStatus.Completed, "Installed"); // as the install left it
            var delays = new List<TimeSpan>();
            // Each delay is recorded and completes at once, so polling runs without sleeping and
            // the list length counts the polls.
            Task Delay(TimeSpan delay) { delays.Add(delay); return Task.CompletedTask; }
            Task Refresh() => row.RefreshAppValuesAsync(CancellationToken.None);
            // The tracker takes its snapshots through row.Observe, the same delegate the waiter
            // uses.
            var tracker = new InstallObservationTracker(row, row.Observe);
            await Refresh(); // as the scan reads it

            // Unchanged: ten polls, each waiting before it refreshes, then the update is not seen.
            (await InstallReflectionWaiter.WaitAsync(row.Observe(), row.Observe, Refresh, Delay)).ShouldBeFalse();
            delays.Count.ShouldBe(10);

            // Clearing keeps the next count to VerifyAsync's polls alone.
            delays.Clear();
            // Before any Capture there is nothing to consume, so this is false.
            tracker.Consume().ShouldBeFalse();
            // The snapshot must be taken before the file is replaced; VerifyAsync compares later
            // observations against it.
            tracker.Capture();
            File.Copy(typeof(ShouldBeTestExtensions).Assembly.Location, exe, true);
            (await tracker.VerifyAsync(Refresh, Delay)).ShouldBeTrue();
            // One delay: the first refresh after waiting already sees the new version, so polling
            // stops.
            delays.Count.ShouldBe(1);
            // The row gets back what it showed; the update run then marks it up to date.
            (row.SWStatus.Status, row.SWStatus.StatusText, row.SWStatus.UpdateState).ShouldBe((SWPackageStatus.Completed, "Installed", AppUpdateState.MinorUpdateAvailable));
            // Each snapshot is verified once.
            (await tracker.VerifyAsync(Refresh, Delay)).ShouldBeFalse();
        }
        finally
        {
            // The recursive delete removes the copied executable even when an assertion fails.
            Directory.Delete(folder, true);
        }
    }
}

[TestClass]
public sealed class BrowseQueryTests
{
    [TestMethod]
    public void Queries_with_the_same_settings_are_equal_whatever_list_holds_their_categories()
    {
        // ToList builds a new list on each call, so these equality checks can only pass if
        // categories are compared by content rather than by list reference.
        BrowseAppliedQuery Query(string text, params int[] categories) => new(text, categories.ToList(), false, LicenseTypeEnum.All, 0, false);
        var applied = Query("zip", 1, 2);

        Query("zip", 1, 2).ShouldBe(applied);
        // Equal queries must also hash alike, or hash-based collections would treat them as
        // different keys.
        Query("zip", 1, 2).GetHashCode().ShouldBe(applied.GetHashCode());
        // Order counts: the same categories as 2, 1 make a different query.
        Query("zip", 2, 1).ShouldNotBe(applied);
        Query("zip", 1).ShouldNotBe(applied);
        (applied with { SearchDescriptions = true }).ShouldNotBe(applied);
    }
}

[TestClass]
[DoNotParallelize]
public sealed class FeedbackTests
{
    /// <summary>
    /// This service is shared by every test in the class; DoNotParallelize keeps those tests from
    /// running against it at once.
    /// </summary>
    private static WebApplication _service = null!;

    [ClassInitialize]
    public static async Task StartService(TestContext _)
    {
        // Port 0 lets the operating system choose a free port, which is read back from Urls when
        // the client is built.
        _service = ServiceStandIn.Build(["--urls", "http://127.0.0.1:0"]);
        await _service.StartAsync();
    }

    [ClassCleanup]
    public static async Task StopService() => await _service.DisposeAsync();

    [TestMethod]
    public async Task A_feedback_goes_to_the_service_with_the_newest_logs_and_a_refused_one_throws()
    {
        var client = SettingsWorkspaceTests.Client(_service.Urls.First() + "/");
        var folder = Directory.CreateTempSubdirectory("qi-feedback-").FullName;
        try
        {
            var clientLog = Path.Combine(folder, "QuickInstaller20261214.log");
            // The log is MaximumContentBytes plus six bytes, and 'o' is one byte in UTF-8. The
            // asserts below expect exactly MaximumContentBytes kept and the text to end with
            // "newest", so the six leading bytes are dropped and the tail survives.
            File.WriteAllText(clientLog, new string('o', FeedbackLogFileRules.MaximumContentBytes) + "newest");
            // This empty log sits in the same folder, but the expected bundle leaves it out.
            File.WriteAllText(Path.Combine(folder, "ClientUpdateCoordinator.log"), "");
            Directory.CreateDirectory(Path.Combine(folder, "Audit"));
            File.WriteAllText(Path.Combine(folder, "Audit", "PrivilegedOperationHost-20261201.audit.jsonl"), "{}");
            // Of the two audit files, the expected list keeps only the one whose name sorts later.
            File.WriteAllText(Path.Combine(folder, "Audit", "PrivilegedOperationHost-20261214.audit.jsonl"), "{}");

            var logs = FeedbackLogBundle.Create(clientLog, folder, folder);

            logs.Select(log => log.FileName).ShouldBe(["QuickInstaller20261214.log", "PrivilegedOperationHost-20261214.audit.jsonl"]);
            logs[0].Content.Length.ShouldBe(FeedbackLogFileRules.MaximumContentBytes);
            System.Text.Encoding.UTF8.GetString(logs[0].Content).ShouldEndWith("newest");
            var feedback = new QIUserFeedback { Subject = "Crash", Message = "It crashed", Context = "MainViewModel", Email = "jane@example.com", LogFiles = logs.ToList() };
            await client.SubmitFeedbackAsync(feedback, CancellationToken.None);
            // The service records what it received; exactly one report arrives, carrying both log
            // files.
            _service.Services.GetRequiredService<ReceivedItems>().Feedback.Single().LogFiles.Count.ShouldBe(2);

            // The dialog stays open with the text when the service refuses the report.
            feedback.LogFiles = [logs[0], logs[0]];
            // Sending the same log twice in one report is the case the service refuses here.
            await Should.ThrowAsync<Exception>(client.SubmitFeedbackAsync(feedback, CancellationToken.None));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
