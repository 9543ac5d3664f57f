/*
 * Runs the download, update-check, apply-privilege and elevated-host code against real components.
 * The first class starts one in-process service on a loopback port and shares it and a single
 * client across its tests. Those tests run one at a time, and each download test works in its own
 * temporary folder that finally deletes. The second class tests pure decisions over plan and
 * consent inputs. The third round-trips the owner message codec and drives a real host process
 * launched through dotnet to stop another process.
 */
using System.Diagnostics;
using System.Net;
using FENDANIA.App.Models;
using FENDANIA.App.UI.Services;
using FENDANIA.App.Web;
using FENDANIA.App.Web.Clients;
using FENDANIA.App.Web.Security;
using FENDANIA.Models.Shared;
using FENDANIA.PrivilegedOperations;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;
using QuickInstaller.Service;
using QuickInstaller.Tests.Web;
using ZalnoRia.Core.Common.Http;
using ZalnoRia.Core.Common.InstallPackage;

namespace QuickInstaller.Tests.Services;

/// <summary>
/// The tests share one static service and client, so they are kept from running in parallel.
/// </summary>
[TestClass]
[DoNotParallelize]
public sealed class PackageFetchAndUpdatesTests
{
    /// <summary>
    /// Assigned once by StartService before any test runs and disposed by StopService. The
    /// null-forgiving initializers only silence nullability until then.
    /// </summary>
    private static WebApplication _service = null!;
    private static SoftwareClient _client = null!;

    /// <summary>
    /// Makes every retry wait return at once, so a resumed download does not pause between
    /// attempts.
    /// </summary>
    private sealed class NoDelay : IFetchRetryDelay
    {
        public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken) => Task.CompletedTask;
    }

    /// <summary>
    /// Accepts negotiation and progress reports and discards them.
    /// </summary>
    private sealed class Progress : IResumableFetchObserver
    {
        public void SetResumeNegotiating(bool isNegotiating) { }
        public void ReportProgress(long completedBytes, long? totalBytes) { }
    }

    /// <summary>A connection that drops after the given number of bytes.</summary>
    private sealed class CutStream(Stream inner, long cutAfter) : Stream
    {
        /// <summary>
        /// Counts the bytes handed out. Once the count reaches cutAfter, every further read fails.
        /// </summary>
        private long _read;
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => _read; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count)
        {
            // Fails with the exception shape of a reset connection rather than returning zero, so
            // the break is not read as a normal end of content.
            if (_read >= cutAfter) throw new IOException("The connection was reset.", new System.Net.Sockets.SocketException(10054));
            // Caps each read at the bytes left before the cut. For example, with cutAfter 500 and
            // 400 already read, a request for 4096 reads at most 100.
            var read = inner.Read(buffer, offset, (int)Math.Min(count, cutAfter - _read));
            _read += read;
            return read;
        }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        /// <summary>
        /// Disposing the wrapper also disposes the response stream it wraps.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
    }

    [ClassInitialize]
    public static async Task StartService(TestContext _)
    {
        // Port 0 lets the operating system pick a free port, and the bound address is read back
        // from Urls after start.
        _service = ServiceStandIn.Build(["--urls", "http://127.0.0.1:0"]);
        await _service.StartAsync();
        // The trailing slash makes relative request paths resolve under the service root.
        var url = new Uri(_service.Urls.First() + "/");
        // Both HTTP clients and both endpoint functions point at the same local service, and
        // tokens are kept in memory.
        _client = new SoftwareClient(new ApiClient(new HttpClient(), new HttpClient(), QuickInstallerClientCredentials.ApiKey,
            QuickInstallerClientCredentials.ClientId, QuickInstallerClientCredentials.Scope, new MemoryTokenStore(),
            new ApiEndpointProvider(() => url, () => url), NullLoggerFactory.Instance));
    }

    [ClassCleanup]
    public static async Task StopService() => await _service.DisposeAsync();

    /// <summary>
    /// Asks for the catalog with the minimum timestamp, takes the first install's package and reads
    /// its whole content in one stream. That byte array is what later downloads are compared
    /// against.
    /// </summary>
    private static async Task<(SWPackage Package, byte[] Content)> FirstPackageAsync()
    {
        var catalog = await _client.GetSWCacheAsync(DateTimeOffset.MinValue, InstallPlatformType.x64, CancellationToken.None);
        var package = await _client.GetSoftwareDownloadAsync(catalog.SoftwareInstalls[0].PackageUid, CancellationToken.None);
        await using var stream = await _client.GetDownloadStreamAsync(package.PackageUid, CancellationToken.None);
        using var memory = new MemoryStream();
        await stream.CopyToAsync(memory);
        return (package, memory.ToArray());
    }

    [TestMethod]
    public async Task A_cut_download_resumes_from_its_partial_file_and_is_hash_checked()
    {
        var (package, content) = await FirstPackageAsync();
        var folder = Directory.CreateTempSubdirectory("qi-fetch-").FullName;
        try
        {
            var starts = new List<long>();
            // Records the start offset of every range request. Only the first response is wrapped
            // to break halfway; later ones pass through untouched.
            var source = new ResumableFetchSource(async (range, ct) =>
            {
                starts.Add(range.Start);
                var response = await _client.GetDownloadResponseAsync(package.PackageUid, range, ct);
                if (starts.Count > 1) return response;
                // The replacement response copies the status, ETag, length and content range from
                // the real one, so only its body differs, cut after half the content length.
                var cut = new HttpResponseMessage(response.StatusCode) { Content = new StreamContent(new CutStream(await response.ReadAsStreamAsync(ct), content.Length / 2)) };
                cut.Headers.ETag = response.Response.Headers.ETag;
                cut.Content.Headers.ContentLength = response.Response.Content.Headers.ContentLength;
                cut.Content.Headers.ContentRange = response.Response.Content.Headers.ContentRange;
                return new DownloadStreamResponse(cut);
            });
            // The identity carries the package's real hash and size, so a resumed file must still
            // verify.
            var identity = new ResumableFetchIdentity(package.PackageUid, package.ContentHash!.Value, package.DownloadSize,
                package.InstallerFile, folder, package.ContentHash.Algorithm);
            var final = Path.Combine(folder, package.InstallerFile);

            await new ResumableFetchSessionService(new ResumableFetchStore(), new NoDelay(), NullLoggerFactory.Instance)
                .DownloadAsync(new ResumableFetchRequest(identity, final, 5000, source, new Progress(), ClientDeliveryRoute.BackendStream), CancellationToken.None);

            // Exactly two requests: one from 0 and one from the bytes already kept. For a
            // 1000-byte package these are 0 and 500.
            starts.ShouldBe([0L, content.Length / 2]);
            File.ReadAllBytes(final).ShouldBe(content);
            // Only the final file is left in the folder, so no partial file remains.
            Directory.GetFiles(folder).ShouldBe([final]);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [TestMethod]
    public async Task A_hash_mismatch_refreshes_the_package_information_before_the_file_is_kept()
    {
        var (package, content) = await FirstPackageAsync();
        var folder = Directory.CreateTempSubdirectory("qi-fetch-").FullName;
        try
        {
            // The expected hash does not match the package, so verification of the finished
            // download fails.
            var stale = new ResumableFetchIdentity(package.PackageUid, new string('0', 64), package.DownloadSize,
                package.InstallerFile, folder, ContentHashAlgorithm.Sha256);
            var refreshed = 0;
            // The second delegate is the refresh. It reports the hash failure to the service,
            // reads the current package details and returns the identity with the current hash
            // substituted, after which the kept file matches the content.
            var source = new ResumableFetchSource(
                (range, ct) => _client.GetDownloadResponseAsync(package.PackageUid, range, ct),
                async ct =>
                {
                    refreshed++;
                    await _client.SendHashFailedAsync(package.PackageUid, ct);
                    var current = await _client.GetSoftwareDownloadAsync(package.PackageUid, ct);
                    return ResumableFetchMetadataRefreshResult.Refreshed(stale with { HashValue = current.ContentHash!.Value });
                });
            var final = Path.Combine(folder, package.InstallerFile);

            await new ResumableFetchSessionService(new ResumableFetchStore(), new NoDelay(), NullLoggerFactory.Instance)
                .DownloadAsync(new ResumableFetchRequest(stale, final, 5000, source, new Progress(), ClientDeliveryRoute.BackendStream), CancellationToken.None);

            // One refresh was enough, and the file kept afterwards holds exactly the served bytes.
            refreshed.ShouldBe(1);
            File.ReadAllBytes(final).ShouldBe(content);

            // Without a refresh delegate the same mismatch ends in InvalidDataException, and the
            // target file is never created.
            var unrefreshable = new ResumableFetchSource((range, ct) => _client.GetDownloadResponseAsync(package.PackageUid, range, ct));
            await Should.ThrowAsync<InvalidDataException>(new ResumableFetchSessionService(new ResumableFetchStore(), new NoDelay(), NullLoggerFactory.Instance)
                .DownloadAsync(new ResumableFetchRequest(stale, Path.Combine(folder, "other.bin"), 5000, unrefreshable, new Progress(), ClientDeliveryRoute.BackendStream), CancellationToken.None));
            File.Exists(Path.Combine(folder, "other.bin")).ShouldBeFalse();
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [TestMethod]
    public async Task The_update_verdict_the_service_answers_ends_on_the_installed_row()
    {
        var catalog = await _client.GetSWCacheAsync(DateTimeOffset.MinValue, InstallPlatformType.x64, CancellationToken.None);
        // A non-portable x64 install is chosen so the installed row below names an entry the
        // catalog holds.
        var installer = catalog.SoftwareInstalls.First(x => !x.IsPortable && x.Platforms.HasFlag(InstallPlatformType.x64));
        // A row at version 0.0.1 that the service must answer with an update verdict, beside a row
        // whose name is absent from the catalog.
        var app = new InstalledAppModel { AppName = installer.AppName, DisplayName = installer.AppName, DisplayVersion = "0.0.1", Platform = ZalnoRia.InstalledApps.PlatformType.x64 };
        var unknown = new InstalledAppModel { AppName = "Not in the catalog", DisplayName = "Not in the catalog", DisplayVersion = "1.0", Platform = ZalnoRia.InstalledApps.PlatformType.x64 };
        var service = new AppUpdatesService(new SettingsModel(), _client, NullLoggerFactory.Instance);

        // Both rows go in one request and get one combined result keyed by app key.
        var result = await service.GetUpdatesAsync(new IUpdateSWInstaller[] { app, unknown }.MapToAppSoftwareRequests(), false, CancellationToken.None);

        // The checked row has a match with a positive verdict. Applying the result then marks it
        // updatable with a minor or major update status, and the unknown row gets
        // NoDefinitionAvailable.
        result.CheckedAppKeys.ShouldContain(app.AppKey);
        result.Matches![app.AppKey].UpdateVerdict.ShouldBe(true);
        // As the page's RefreshUpdates applies the answer to each row it checked.
        app.ApplyUpdateMatch(result);
        (app.IsUpdateAvailable, app.CanUpdate).ShouldBe((true, true));
        app.SWStatus.Status.ShouldBeOneOf(SWPackageStatus.MinorUpdateAvailable, SWPackageStatus.MajorUpdateAvailable);
        unknown.ApplyUpdateMatch(result);
        unknown.SWStatus.Status.ShouldBe(SWPackageStatus.NoDefinitionAvailable);
    }

    [TestMethod]
    public async Task A_catalog_installer_ending_with_its_reboot_code_leaves_the_row_waiting_for_a_restart()
    {
        var catalog = await _client.GetSWCacheAsync(DateTimeOffset.MinValue, InstallPlatformType.x64, CancellationToken.None);
        // Picks an install with a non-zero reboot code. IsRebootRequired follows InstallExitCode:
        // true when it equals that code and false once it is reset to 0.
        var installer = catalog.SoftwareInstalls.First(x => x.InstallOptions.RebootExitCode != 0);

        installer.InstallExitCode = installer.InstallOptions.RebootExitCode;
        installer.IsRebootRequired.ShouldBeTrue();
        installer.InstallExitCode = 0;
        installer.IsRebootRequired.ShouldBeFalse();
    }
}

[TestClass]
public sealed class ApplyPrivilegeAndConsentTests
{
    /// <summary>
    /// Only the persisted requirement, scope, execution level and current-user flag vary. Ids are
    /// new per call, and the artifact and hash are fixed.
    /// </summary>
    private static OperationPlanRequest Plan(PrivilegeRequirement persisted, InstallScopeType scope = InstallScopeType.Machine,
        RequestedExecutionLevel level = RequestedExecutionLevel.AsInvoker, bool runAsCurrentUser = false) =>
        new(Guid.NewGuid(), Guid.NewGuid(), "setup.exe", new ArtifactHash("SHA256", new string('a', 64)), 1, persisted, scope, level,
            default, default, default, null, null, runAsCurrentUser);

    [TestMethod]
    public void The_installer_runs_as_the_user_unless_it_needs_the_administrator()
    {
        // User scope or running as the current user turns a persisted administrator requirement
        // into the interactive user. A RequireAdministrator level turns installer-managed into
        // administrator, and otherwise the persisted value stands.
        AppPackageApplyService.ResolvePrivilegeRequirement(Plan(PrivilegeRequirement.Administrator, InstallScopeType.User)).ShouldBe(PrivilegeRequirement.InteractiveUser);
        AppPackageApplyService.ResolvePrivilegeRequirement(Plan(PrivilegeRequirement.Administrator, runAsCurrentUser: true)).ShouldBe(PrivilegeRequirement.InteractiveUser);
        AppPackageApplyService.ResolvePrivilegeRequirement(Plan(PrivilegeRequirement.InstallerManaged, level: RequestedExecutionLevel.RequireAdministrator)).ShouldBe(PrivilegeRequirement.Administrator);
        AppPackageApplyService.ResolvePrivilegeRequirement(Plan(PrivilegeRequirement.InstallerManaged)).ShouldBe(PrivilegeRequirement.InstallerManaged);
    }

    /// <summary>
    /// Returns the availability result it was built with on every call.
    /// </summary>
    private sealed class Availability(PrivilegedHostAvailabilityResult result) : IPrivilegedHostAvailabilityService
    {
        public PrivilegedHostAvailabilityResult Evaluate() => result;
    }

    [TestMethod]
    public async Task Administrator_access_is_kept_only_when_the_user_chose_it_and_the_host_can_install()
    {
        var settings = new SettingsModel { KeepAdministratorAccessUntilQuickInstallerCloses = true };
        // Two consent services differ only in whether the host reports itself available.
        var available = new RecordedAdministratorAccessConsentService(new Availability(new(true, PrivilegedHostAvailabilityStatus.Available, null)));
        var unavailable = new RecordedAdministratorAccessConsentService(new Availability(new(false, PrivilegedHostAvailabilityStatus.InvalidProductRoot, "missing")));

        // With the setting on and the host available, the host is kept for the interactive
        // session. HostLifetime is computed from the result's flags, so the with-expression
        // turning keep off and batch on yields batch lifetime. An unavailable host, or the setting
        // switched off, falls back to one request.
        var kept = await available.ResolveAsync(settings, CancellationToken.None);
        (kept.Cancelled, kept.HostLifetime).ShouldBe((false, PrivilegedHostLifetime.InteractiveSession));
        (kept with { KeepUntilQuickInstallerCloses = false, IsBatch = true }).HostLifetime.ShouldBe(PrivilegedHostLifetime.Batch);
        (await unavailable.ResolveAsync(settings, CancellationToken.None)).HostLifetime.ShouldBe(PrivilegedHostLifetime.Request);
        settings.KeepAdministratorAccessUntilQuickInstallerCloses = false;
        (await available.ResolveAsync(settings, CancellationToken.None)).HostLifetime.ShouldBe(PrivilegedHostLifetime.Request);
    }
}

[TestClass]
public sealed class PrivilegedHostTests
{
    [TestMethod]
    public void The_owner_messages_round_trip_and_a_malformed_one_is_refused()
    {
        var request = new PrivilegedLaunchOwnerRequest(Guid.NewGuid(), PrivilegedLaunchIntent.Background,
            new ScheduledClientInvocation(Guid.NewGuid(), ScheduledUpdateSelection.Installed | ScheduledUpdateSelection.AutomaticInstalled));

        // Proposal and commit are each created as text and parsed back to equal records, including
        // a null third field in the commit.
        PrivilegedLaunchOwnerMessageCodec.TryParseProposal(PrivilegedLaunchOwnerMessageCodec.CreateProposal(request, PrivilegedLaunchProposalMode.Transfer), out var proposal).ShouldBeTrue();
        proposal.ShouldBe(new PrivilegedLaunchOwnerProposal(request, PrivilegedLaunchProposalMode.Transfer));
        PrivilegedLaunchOwnerMessageCodec.TryParseCommit(PrivilegedLaunchOwnerMessageCodec.CreateCommit(request.RequestId, 42, null), out var commit).ShouldBeTrue();
        commit.ShouldBe(new PrivilegedLaunchOwnerCommit(request.RequestId, 42, null));

        // The commit parser refuses proposal text, and the proposal parser refuses a V2-prefixed
        // text whose payload is not Base64.
        PrivilegedLaunchOwnerMessageCodec.TryParseCommit(PrivilegedLaunchOwnerMessageCodec.CreateProposal(request, PrivilegedLaunchProposalMode.Reuse), out _).ShouldBeFalse();
        PrivilegedLaunchOwnerMessageCodec.TryParseProposal("PRIVILEGED_OWNER_V2:not-base64", out _).ShouldBeFalse();
    }

    private sealed class Available : IPrivilegedHostAvailabilityService
    {
        public PrivilegedHostAvailabilityResult Evaluate() => new(true, PrivilegedHostAvailabilityStatus.Available, null);
    }

    [TestMethod]
    public async Task An_app_process_is_stopped_by_the_elevated_host()
    {
        // The host assembly is expected in the test output folder.
        var host = Path.Combine(AppContext.BaseDirectory, "QuickInstaller.PrivilegedOperationHost.dll");
        // Started as the client would start it, without the UAC prompt.
        using var client = new PrivilegedHostClient(new Available(), host, info =>
        {
            // Replaces the client's own process start: runs dotnet with the host assembly first,
            // then every argument the client built, in order.
            var start = new ProcessStartInfo("dotnet") { UseShellExecute = false };
            start.ArgumentList.Add(host);
            foreach (var argument in info.ArgumentList) start.ArgumentList.Add(argument);
            return Process.Start(start);
        });
        // The process to be stopped; it sleeps for 60 seconds unless killed.
        using var app = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false })!;
        // The target names the process by id, name and start time, and the stop is forceful. The
        // remaining fields are empty, null or Guid.Empty.
        var spec = new PrivilegedOperationSpec(Guid.Empty, PrivilegedOperationKind.StopOwnedProcesses, string.Empty, new ArtifactHash("NONE", string.Empty),
            string.Empty, [], null, InstallScopeType.Machine, PrivilegedHostLifetime.Request, false, null, false, null)
        {
            ProcessStop = new ElevatedProcessStopRequest([new ZalnoRia.Core.ProcessStopTarget(app.Id, "sleep", null, app.StartTime)], ElevatedProcessStopMode.Forceful)
        };

        var result = await client.ExecuteAsync(spec, CancellationToken.None);

        // Success is reported by the host and confirmed by the process actually exiting within ten
        // seconds.
        result.Outcome.ShouldBe(PrivilegedExecutionOutcome.Succeeded);
        app.WaitForExit(10_000).ShouldBeTrue();
    }
}
