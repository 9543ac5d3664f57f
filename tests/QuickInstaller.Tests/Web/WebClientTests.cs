/*
 * Integration tests that start a service once per class on a loopback port the OS picks, then
 * drive the real API clients against it over HTTP. Each test gets its own ApiClient from
 * CreateApiClient, with a fresh in-memory token store, so tests share the running service but
 * never tokens. The class is not parallelized because the service and the PATH change in the
 * sign-in test are both process-wide. The tests cover the updates check, catalog search, falling
 * back when a user token is rejected, and desktop sign-in followed by an app submission.
 */
using FENDANIA.App.Models;
using FENDANIA.App.Web;
using FENDANIA.App.Web.Clients;
using FENDANIA.App.Web.Security;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1;
using FENDANIA.Models.Shared.V1.Updates;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;
using QuickInstaller.Service;

namespace QuickInstaller.Tests.Web;

/// <summary>Keeps the tokens in memory, as the DPAPI file store does on disk.</summary>
internal sealed class MemoryTokenStore : IAuthTokenStore
{
    /// <summary>
    /// Public field so tests can seed or inspect tokens directly: load returns it as is, save
    /// replaces it and clear sets it to null.
    /// </summary>
    public StoredTokens? Tokens;

    public Task<StoredTokens?> LoadAsync(CancellationToken ct) => Task.FromResult(Tokens);

    public Task SaveAsync(StoredTokens tokens, CancellationToken ct)
    {
        Tokens = tokens;
        return Task.CompletedTask;
    }

    public Task ClearAsync(CancellationToken ct)
    {
        Tokens = null;
        return Task.CompletedTask;
    }
}

[TestClass]
[DoNotParallelize]
public sealed class WebClientTests
{
    private static WebApplication _service = null!;
    private static Uri _serviceUrl = null!;

    [ClassInitialize]
    public static async Task StartService(TestContext _)
    {
        // Port 0 lets the OS choose a free port, so the real address is only known from Urls after
        // StartAsync has run.
        _service = ServiceStandIn.Build(["--urls", "http://127.0.0.1:0"]);
        await _service.StartAsync();
        // The trailing slash makes relative request paths resolve under the base address instead
        // of replacing its last segment.
        _serviceUrl = new Uri(_service.Urls.First() + "/");
    }

    [ClassCleanup]
    public static async Task StopService() => await _service.DisposeAsync();

    private static (ApiClient Api, MemoryTokenStore Tokens) CreateApiClient()
    {
        var tokens = new MemoryTokenStore();
        // Both endpoint lambdas read the static field when called, so they return the URL set in
        // StartService rather than the null it starts with.
        var api = new ApiClient(new HttpClient(), new HttpClient(), QuickInstallerClientCredentials.ApiKey,
            QuickInstallerClientCredentials.ClientId, QuickInstallerClientCredentials.Scope, tokens,
            new ApiEndpointProvider(() => _serviceUrl, () => _serviceUrl), NullLoggerFactory.Instance);
        return (api, tokens);
    }

    private static InstalledAppModel Installed(string name, string version) => new()
    {
        AppName = name,
        DisplayName = name,
        DisplayVersion = version,
        Platform = ZalnoRia.InstalledApps.PlatformType.x64,
    };

    [TestMethod]
    public async Task The_updates_check_reports_a_newer_catalog_version_as_an_update()
    {
        // A browse with empty search text lists the catalog; a row with an x64 choice supplies a
        // real app name and its catalog version.
        var client = new SoftwareClient(CreateApiClient().Api);
        var catalog = await client.SearchBrowseAppsAsync(
            new BrowseAppsRequest("10.0", InstallPlatformType.x64, InstallPlatformType.x64, 1033, string.Empty, [], true, default, 0, false, 0),
            CancellationToken.None);
        var row = catalog.Rows.First(row => row.Choices.Any(choice => choice.Platforms.HasFlag(InstallPlatformType.x64)));
        var old = Installed(row.Choices[0].AppName, "0.0.1");
        var current = Installed(row.Choices[0].AppName, row.Key.AppDisplayVersion);
        // Three cases: the same app at 0.0.1, the same app at the catalog version, and a name the
        // catalog lacks.
        IUpdateSWInstaller[] apps = [old, current, Installed("Not in the catalog", "1.0")];

        var result = await client.GetUpdatesAsync(new UpdatesCheckRequest("10.0", false, false, null, apps.MapToAppSoftwareRequests()), CancellationToken.None);
        var matches = AppUpdateResponseMapper.MapAppUpdatesByUpdateKey(result.Matches);

        // All three apps count as checked, but only catalog matches appear in the map keyed by
        // AppKey, so the unknown app is checked yet absent.
        result.CheckedAppKeys!.Count.ShouldBe(3);
        matches[old.AppKey].UpdateVerdict.ShouldBe(true);
        matches[current.AppKey].UpdateVerdict.ShouldBe(false);
        matches.ShouldNotContainKey(apps[2].AppKey);
    }

    [TestMethod]
    public async Task A_search_finds_the_catalog_apps_whose_name_holds_the_text()
    {
        var client = new SoftwareClient(CreateApiClient().Api);
        var all = await client.SearchBrowseAppsAsync(
            new BrowseAppsRequest("10.0", InstallPlatformType.x64, InstallPlatformType.x64, 1033, string.Empty, [], true, default, 0, false, 0),
            CancellationToken.None);
        var name = all.Rows[0].Key.AppDisplayName;

        // Dropping the first and last character and upper-casing means the search must match
        // case-insensitively on part of the name: "Tool" becomes "OO". This needs a name of at
        // least two characters.
        var found = await client.SearchBrowseAppsAsync(
            new BrowseAppsRequest("10.0", InstallPlatformType.x64, InstallPlatformType.x64, 1033, name[1..^1].ToUpperInvariant(), [], true, default, 0, false, 0),
            CancellationToken.None);

        found.Rows.ShouldContain(row => row.Key.AppDisplayName == name);
        // Strictly fewer rows than the empty search proves the text filtered the list rather than
        // being ignored.
        found.Rows.Count.ShouldBeLessThan(all.Rows.Count);
    }

    [TestMethod]
    public async Task A_rejected_user_token_is_retried_once_with_the_api_key_and_then_forgotten()
    {
        var (api, tokens) = CreateApiClient();
        // The token expires an hour from now, so expiry is not what makes the call fail; the
        // service's rejection is.
        tokens.Tokens = new StoredTokens { AccessToken = "not-issued-by-the-service", ExpiresAtUtc = DateTimeOffset.UtcNow.AddHours(1) };

        var settings = await new QuickInstallerClient(api).GetClientSettings(CancellationToken.None);

        settings.ShouldNotBeNull();
        // Settings still arrive, through the retry, and the store was cleared, so the bad token is
        // not sent again.
        tokens.Tokens.ShouldBeNull();
    }

    [TestMethod]
    public async Task The_desktop_sign_in_completes_on_the_loopback_redirect_names_the_user_and_lets_an_app_be_submitted()
    {
        // The test plays the browser: the system's URL opener on Linux is xdg-open, found on PATH.
        var folder = Directory.CreateTempSubdirectory("qi-browser-").FullName;
        var opened = Path.Combine(folder, "opened-url");
        var opener = Path.Combine(folder, "xdg-open");
        // The fake opener writes the URL to a temporary file and then renames it, so the polling
        // loop never reads a half-written URL.
        File.WriteAllText(opener, $"#!/bin/sh\nprintf '%s' \"$1\" > '{opened}.tmp' && mv '{opened}.tmp' '{opened}'\n");
        File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepending the folder makes this fake opener win over any real one; the finally block
        // restores PATH.
        Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + path);
        try
        {
            // Last minus first plus one makes the port range inclusive at both ends.
            var login = OidcDesktopLogin.LoginAsync(_serviceUrl, QuickInstallerClientCredentials.ClientId, [.. Enumerable.Range(SignIn.FirstLoopbackPort, SignIn.LastLoopbackPort - SignIn.FirstLoopbackPort + 1)],
                TimeSpan.FromSeconds(30), NullLogger.Instance, CancellationToken.None);
            while (!File.Exists(opened))
            {
                // If sign-in ends before a URL is opened, awaiting it rethrows its error instead
                // of letting the loop poll forever.
                if (login.IsCompleted) await login;
                await Task.Delay(50);
            }
            using var browser = new HttpClient();
            // HttpClient follows redirects by default, so fetching the opened URL plays the
            // browser through to the loopback listener, and the page returned is that listener's
            // answer.
            var page = await browser.GetStringAsync(File.ReadAllText(opened));
            var tokens = await login.WaitAsync(TimeSpan.FromSeconds(30));

            page.ShouldContain("signed in");
            // ExpiresIn is a count of seconds, turned here into an absolute expiry time.
            var store = new MemoryTokenStore { Tokens = new StoredTokens { AccessToken = tokens.AccessToken, RefreshToken = tokens.RefreshToken, ExpiresAtUtc = DateTimeOffset.UtcNow.AddSeconds(tokens.ExpiresIn) } };
            var user = new UserContextService(store, CreateApiClient().Api);
            await user.LoadFromStoreAsync(CancellationToken.None);
            user.Current!.UserId.ShouldNotBeNullOrEmpty();
            user.Current.Email.ShouldNotBeNullOrEmpty();

            // Submitting an app needs the signed-in user: the service answers the page to open.
            var (api, apiTokens) = CreateApiClient();
            // A second client is given the signed-in tokens, because submitting an app needs the
            // user rather than only the API key.
            apiTokens.Tokens = store.Tokens;
            var submission = await new SoftwareClient(api).PostSubmitAppRedirectAsync(new SubmitAppRequest("Tool", "Tool", "1.0", "Maker",
                InstallPlatformType.x64, 1033, PackageType.Exe, false, "C:\\Tool", "C:\\Tool\\tool.exe"));
            submission!.OpenUrl.ShouldContain("/submissions/new?");
        }
        finally
        {
            // Runs even when an assertion fails, so neither the altered PATH nor the temporary
            // folder outlives the test.
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(folder, true);
        }
    }
}
