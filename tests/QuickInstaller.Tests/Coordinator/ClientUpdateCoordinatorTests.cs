/*
 * End-to-end tests of the client update coordinator against an HTTP service started once per class
 * on a loopback port. The service reads a releases file listing a Production and a Test release of
 * the same portable package. Each test either runs Program.Main with a command line or builds a
 * ClientUpdateCoordinator by hand. The tests share static state: the root folder, an environment
 * variable, and the per-user local storage folder that receives staged files, the log and locks.
 * That shared state is why the class is marked DoNotParallelize. Outcomes are compared through
 * CoordinatorExitCodeContract.
 */
using System.Runtime.InteropServices;
using FENDANIA.ClientUpdate.Coordinator;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1.ClientUpdates;
using Microsoft.AspNetCore.Builder;
using QuickInstaller.Service;
using CoordinatorProgram = FENDANIA.ClientUpdate.Coordinator.Program;

namespace QuickInstaller.Tests.Coordinator;

/// <summary>Update passes of the coordinator against the service stand-in, on releases the tests write.</summary>
[TestClass]
[DoNotParallelize]
public class ClientUpdateCoordinatorTests
{
    /// <summary>
    /// Shared by every test: releases/ holds the package and the releases file, and clients/ holds
    /// one folder per test.
    /// </summary>
    private static string _root = null!;
    private static WebApplication _service = null!;
    private static string _serviceUrl = null!;

    [ClassInitialize]
    public static async Task StartService(TestContext _)
    {
        _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        // The value is the random root's folder name, so each run gets its own value; StopService
        // clears it again.
        Environment.SetEnvironmentVariable("QUICKINSTALLER_E2E_INSTANCE", Path.GetFileName(_root));
        var package = Directory.CreateDirectory(Path.Combine(_root, "releases", "portable")).FullName;
        // The package's exe is a short shell script that exits with 0.
        File.WriteAllText(Path.Combine(package, "QuickInstaller.exe"), "#!/bin/sh\nexit 0\n");
        Directory.CreateDirectory(Path.Combine(package, "Languages"));
        File.WriteAllText(Path.Combine(package, "Languages", "en.json"), "{}");
        var releases = Path.Combine(_root, "releases", "client-releases.json");
        File.WriteAllText(releases, """
            [
              { "channel": "Production", "edition": "Portable", "runtimeIdentifier": "win-any", "version": "2.0.0.0", "minimumVersion": "1.5.0.0",
                "releaseDate": "2026-12-01T00:00:00Z", "packageFolder": "portable", "signedFiles": [],
                "eula": { "revision": "r1", "requiresAcceptance": false, "changeSummary": "c", "fullText": "terms" } },
              { "channel": "Test", "edition": "Portable", "runtimeIdentifier": "win-any", "version": "2.0.0.0", "minimumVersion": "1.0.0.0",
                "releaseDate": "2026-12-01T00:00:00Z", "packageFolder": "portable", "signedFiles": [ "QuickInstaller.exe" ],
                "eula": { "revision": "r1", "requiresAcceptance": true, "changeSummary": "c", "fullText": "terms" } }
            ]
            """);
        // Port 0 lets the OS pick a free port. The real address is only known after StartAsync,
        // which is why _serviceUrl is read from Urls after the await.
        _service = ServiceStandIn.Build(["--urls", "http://127.0.0.1:0", "--releases", releases]);
        await _service.StartAsync();
        _serviceUrl = _service.Urls.First();
    }

    [ClassCleanup]
    public static async Task StopService()
    {
        await _service.DisposeAsync();
        Environment.SetEnvironmentVariable("QUICKINSTALLER_E2E_INSTANCE", null);
        Directory.Delete(_root, true);
        // Staged packages, the coordinator log and lock files all go to this per-user folder, so
        // it is removed too, leaving nothing for a later run to find.
        if (Directory.Exists(AppVariables.AppUserLocalStorageFolder))
            Directory.Delete(AppVariables.AppUserLocalStorageFolder, true);
    }

    private static string ClientFolder(string name) => Directory.CreateDirectory(Path.Combine(_root, "clients", name)).FullName;

    private static string[] Portable(string clientFolder, string version, string channel = "Production", string trigger = "Manual", params string[] more) =>
    [
        "--service-url", _serviceUrl, "--channel", channel, "--edition", "Portable", "--rid", "win-any", "--client-version", version,
        "--trigger", trigger, "--client-pid", "0", "--client-exe", Path.Combine(clientFolder, "QuickInstaller.exe"),
        "--package-root", clientFolder, "--temporary-snapshot", .. more,
    ];

    [TestMethod]
    public async Task CurrentClient_HasNoUpdate()
        => (await CoordinatorProgram.Main(Portable(ClientFolder("current"), "2.0.0.0"))).ShouldBe(CoordinatorExitCodeContract.ToExitCode(CoordinatorOutcome.NoUpdate));

    [TestMethod]
    public async Task OlderClient_DownloadsAndStagesTheCheckedPackage()
    {
        var exitCode = await CoordinatorProgram.Main(Portable(ClientFolder("older"), "1.0.0.0"));

        exitCode.ShouldBe(CoordinatorExitCodeContract.ToExitCode(CoordinatorOutcome.Staged));
        var staged = Directory.GetFiles(AppVariables.AppUserLocalStorageFolder, "en.json", SearchOption.AllDirectories);
        staged.ShouldHaveSingleItem().ShouldContain(Path.Combine("staged", "2.0.0.0", "Languages"));
        // The log holds the outcome as JSON text, so the check looks for the quoted property and
        // value.
        File.ReadAllText(Path.Combine(AppVariables.AppUserLocalStorageFolder, "ClientUpdateCoordinator.log")).ShouldContain("\"Outcome\":\"Staged\"");
    }

    [TestMethod]
    public async Task LicenceAndSignature_AreRequiredBeforeAnythingIsApplied()
    {
        // The same client folder serves both passes, first without and then with the licence
        // token.
        var client = ClientFolder("test-channel");
        (await CoordinatorProgram.Main(Portable(client, "1.0.0.0", "Test")))
            .ShouldBe(CoordinatorExitCodeContract.ToExitCode(CoordinatorOutcome.AcceptanceRequired));

        // The token is the EULA revision, a colon, and the lowercase hex SHA-256 of the UTF-8
        // bytes of the full text, here "terms" from the Test release.
        var token = $"r1:{Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData("terms"u8))}";
        // The second pass switches the trigger to Restart and appends the token after
        // --temporary-snapshot.
        var exitCode = await CoordinatorProgram.Main(Portable(client, "1.0.0.0", "Test", "Restart", "--accepted-eula", token));

        exitCode.ShouldBe(CoordinatorExitCodeContract.ToExitCode(CoordinatorOutcome.Failed)); // no Authenticode here: never applied
        // The client folder started empty, so a missing exe after the failed pass shows nothing
        // was copied in.
        File.Exists(Path.Combine(client, "QuickInstaller.exe")).ShouldBeFalse();
    }

    /// <summary>
    /// Passes every response through unchanged except those whose path ends in .zip. For those, the
    /// last byte is flipped with XOR 0xFF, which changes the body's SHA-256 without changing its
    /// length.
    /// </summary>
    private sealed class CorruptingHandler() : DelegatingHandler(new HttpClientHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);
            if (request.RequestUri!.AbsolutePath.EndsWith(".zip"))
            {
                var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
                bytes[^1] ^= 0xFF;
                response.Content = new ByteArrayContent(bytes);
            }
            return response;
        }
    }

    [TestMethod]
    public async Task PackageWithAnotherHash_Fails()
    {
        // BaseAddress points at the shared service, so every request from the policy source and
        // the package store goes through the corrupting handler.
        using var http = new HttpClient(new CorruptingHandler()) { BaseAddress = new Uri(_serviceUrl) };
        // Built by hand rather than through Program.Main so that one HttpClient with the
        // corrupting handler reaches both the policy source and the package store. The store and
        // the applier share the same client folder.
        var coordinator = new ClientUpdateCoordinator(
            new HttpClientUpdatePolicySource(http),
            new FileClientUpdatePackageStore(http, ClientFolder("corrupt")),
            new Sha256AuthenticodePackageVerifier(AuthenticodeTrustAuthority.Create()),
            new PortableCoordinatorApplier(new PortableUpdateTransaction(new SystemPortableUpdateEnvironment(null), new ProcessPortableClientLauncher(), _ => { }),
                ClientFolder("corrupt"), AuthenticodeTrustAuthority.Create(), new WindowsInstalledUpdateProcess(), 0, TimeSpan.FromSeconds(1)));

        var result = await coordinator.RunAsync(new CoordinatorRunRequest(ClientUpdateTrigger.Manual,
            new ClientUpdateCheckRequest("1.0.0.0", ClientReleaseChannel.Production, ClientEdition.Portable, "win-any", 1), [], null), CancellationToken.None);

        result.Outcome.ShouldBe(CoordinatorOutcome.Failed);
        // The hash mismatch is reported as the failure detail, so the pass stops at verification.
        result.Detail.ShouldBe("The package's SHA-256 doesn't match the published one.");
    }

    [TestMethod]
    public async Task SecondPassOnAHeldLock_Defers()
    {
        string[] installed =
        [
            "--service-url", _serviceUrl, "--channel", "Production", "--edition", "Installed", "--install-scope", "User", "--rid", "win-x64",
            "--client-version", "1.0.0.0", "--trigger", "Manual", "--client-pid", "0", "--client-exe", Path.Combine(_root, "QuickInstaller.exe"), "--temporary-snapshot",
        ];
        // Hard-codes the lock path expected for this channel, edition, install scope and runtime
        // identifier under the storage folder.
        var lockFile = Path.Combine(AppVariables.AppUserLocalStorageFolder, "ClientUpdates", "Production", "Installed", "Machine", "win-x64", "Installed", "operation.lock");
        Directory.CreateDirectory(Path.GetDirectoryName(lockFile)!);
        // FileShare.None keeps the lock file held exclusively while Main runs, so the coordinator
        // can't take it; exit code 12 is expected for this deferred pass.
        using (new FileStream(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            (await CoordinatorProgram.Main(installed)).ShouldBe(12);
    }

    [TestMethod]
    [DataRow("--channel", "Nightly")]
    [DataRow("--service-url", "http://updates.example.com/")] // plain HTTP only for loopback
    [DataRow("--install-scope", "Machine")] // portable takes no scope
    public async Task BadCommandLine_ExitsWith1(string option, string value)
    {
        // Starts from a valid portable command line. It replaces the value after an option that is
        // already present, or appends the option and value when it is absent, as happens with
        // --install-scope for a portable client.
        var arguments = Portable(ClientFolder("bad"), "1.0.0.0").ToList();
        if (arguments.IndexOf(option) is var at and >= 0)
            arguments[at + 1] = value;
        else
            arguments.AddRange([option, value]);

        (await CoordinatorProgram.Main([.. arguments])).ShouldBe(1);
    }

    [TestMethod]
    public void PortableTransaction_SwapsTheFilesAndRollsBackOnFailure()
    {
        // The staged folder serves as the downloaded package, and its exe is a shell script made
        // executable for the owner.
        var staged = ClientFolder("staged");
        File.WriteAllText(Path.Combine(staged, "QuickInstaller.exe"), "#!/bin/sh\nexit 0\n");
        File.SetUnixFileMode(Path.Combine(staged, "QuickInstaller.exe"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        File.WriteAllText(Path.Combine(staged, "new.dll"), "new");
        ClientPackageFile[] files = [new("QuickInstaller.exe", 18, "", true), new("new.dll", 3, "")];
        var manifest = new ClientPackageManifest("2.0.0.0", "win-any", ClientEdition.Portable, 1, files);
        var client = ClientFolder("portable-client");
        File.WriteAllText(Path.Combine(client, "QuickInstaller.exe"), "old");
        File.WriteAllText(Path.Combine(client, "settings.json"), "kept");
        var errors = new List<Exception>();
        var transaction = new PortableUpdateTransaction(new SystemPortableUpdateEnvironment(null), new ProcessPortableClientLauncher(), errors.Add);

        // The first apply lists missing.dll, which isn't in the staged folder, so the transaction
        // fails part way and has to restore the client's old files.
        var failed = transaction.Apply(new ClientUpdatePackage("2.0.0.0", staged, manifest with { Files = [.. files, new("missing.dll", 1, "")] }), client, []);

        failed.Outcome.ShouldBe(CoordinatorOutcome.Failed);
        // The error callback receives exactly one exception for the failed apply.
        errors.ShouldHaveSingleItem();
        File.ReadAllText(Path.Combine(client, "QuickInstaller.exe")).ShouldBe("old");
        File.Exists(Path.Combine(client, "new.dll")).ShouldBeFalse();

        // The second apply uses the unchanged manifest and succeeds. Record equality checks
        // outcome and version together.
        transaction.Apply(new ClientUpdatePackage("2.0.0.0", staged, manifest), client, []).ShouldBe(new CoordinatorRunResult(CoordinatorOutcome.Applied, "2.0.0.0"));
        File.ReadAllText(Path.Combine(client, "new.dll")).ShouldBe("new");
        // settings.json isn't in the manifest, so files outside it stay in place through the swap.
        File.ReadAllText(Path.Combine(client, "settings.json")).ShouldBe("kept");
        // Backup folders named after the client folder, beside it, must all be gone after a
        // successful apply.
        Directory.GetDirectories(Path.GetDirectoryName(client)!, ".portable-client.update-backup-*").ShouldBeEmpty();
    }
}
