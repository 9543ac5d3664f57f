// Part of the stand-in for the QuickInstaller web service: the catalog, update and package routes SoftwareClient calls.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using FENDANIA.App.Web;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1;
using FENDANIA.Models.Shared.V1.CatalogInstallerAuthorization;
using FENDANIA.Models.Shared.V1.Updates;
using FENDANIA.PrivilegedOperations;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;
using ZalnoRia.Core.Common.Json;

namespace QuickInstaller.Service;

public static class CatalogRoutes
{
    /// <summary>The stand-in's page for a submission: the redirect and the submission URL format point here.</summary>
    public const string SubmissionPagePath = "submissions";
    public const string InstallerAuthorizationAudience = "QuickInstaller.PrivilegedOperations";
    public static readonly TimeSpan InstallerAuthorizationLifetime = TimeSpan.FromMinutes(10);

    /// <summary>A package route of SoftwareClient with its {0} as the route parameter packageUid.</summary>
    private static string ForPackage(string route) => "/" + string.Format(CultureInfo.InvariantCulture, route, "{packageUid:guid}");

    public static void Map(WebApplication app, Catalog catalog, byte[] signingKey)
    {
        var api = app.MapGroup("").WithMetadata(new CallerRequirement(ApiKeyAllowed: true));

        api.MapPost("/" + SoftwareClient.BrowseSearchRoute, async (HttpRequest http) =>
            await ServiceStandIn.ReadAsync<BrowseAppsRequest>(http) is { PageIndex: >= 0 } request
                && (string.IsNullOrWhiteSpace(request.SearchText)
                    || request.SearchText.Trim().Length is >= BrowseAppsRequest.MinSearchTextLength and <= BrowseAppsRequest.MaxSearchTextLength)
                ? ServiceStandIn.Json(catalog.Search(request))
                : Results.BadRequest());

        api.MapPost("/" + SoftwareClient.BrowseImportCandidatesRoute, async (HttpRequest http) =>
            await ServiceStandIn.ReadAsync<BrowseImportCandidatesRequest>(http) is { AppNames.Count: <= BrowseImportCandidatesRequest.MaxAppNames } request
                ? ServiceStandIn.Json(catalog.ImportCandidates(request))
                : Results.BadRequest());

        api.MapPost("/" + SoftwareClient.UpdatesCheckRoute, async (HttpRequest http) =>
        {
            if (await ServiceStandIn.ReadAsync<UpdatesCheckRequest>(http) is not { Apps: not null } request)
                return Results.BadRequest();
            if (request.ClientVersion is not null && Version.TryParse(request.ClientVersion, out var client) && client < catalog.MinimumClientVersion)
                return Results.StatusCode(StatusCodes.Status426UpgradeRequired);

            var matches = request.Apps
                .Select(item => (item.AppKey, Package: catalog.Match(item, request.IsPortableApps || item.PackageType == DisplayPackageType.Portable, request.IncludeBetas),
                    item.AppDisplayVersion))
                .Where(item => item.Package is not null)
                .Select(item => (item.AppKey, Package: item.Package!, Verdict: Catalog.Verdict(item.Package!.Installer.AppDisplayVersion, item.AppDisplayVersion)))
                .GroupBy(item => (item.Package.Installer.PackageUid, item.Verdict))
                .Select(group => new AppUpdateKeysResponse(Catalog.UpdateResponse(group.First().Package, group.Key.Verdict),
                    group.Select(item => item.AppKey).ToList()))
                .ToList();
            return ServiceStandIn.Json(new UpdatesCheckResultResponse(catalog.DefinitionUpdateTime, matches, [], SubmissionUrlFormat(http),
                request.Apps.Select(item => item.AppKey).Distinct().ToList()));
        });

        api.MapPost("/" + SoftwareClient.SingleUpdateRoute, async (HttpRequest http) =>
        {
            if (await ServiceStandIn.ReadAsync<SingleUpdateCheckRequest>(http) is not { App: not null } request)
                return Results.BadRequest();

            var package = catalog.Match(request.App, request.IsPortableApps || request.App.PackageType == DisplayPackageType.Portable, request.IncludeBetas);
            var match = package is null
                ? null
                : new AppUpdateKeysResponse(Catalog.UpdateResponse(package, Catalog.Verdict(package.Installer.AppDisplayVersion, request.App.AppDisplayVersion)),
                    [request.App.AppKey]);
            return ServiceStandIn.Json(new SingleUpdateCheckResponse(match!, null!, SubmissionUrlFormat(http)));
        });

        api.MapGet(ForPackage(SoftwareClient.PackageRoute), (Guid packageUid, HttpRequest http) =>
            catalog.Find(packageUid) is { } package
                ? ServiceStandIn.Json(new SWPackage
                {
                    PackageUid = packageUid,
                    AppDisplayVersion = package.Installer.AppDisplayVersion,
                    InstallerFile = package.Installer.InstallerFile ?? string.Empty,
                    HttpOptions = new(),
                    UseBackendStream = true,
                    ArtifactHash = Catalog.NoArtifactHash,
                    InspectedPackageScope = package.Installer.InstallScope,
                    ContentHash = package.ContentHash,
                    DownloadSize = package.Content.Length,
                    Lcid = package.Installer.LCID,
                    PlatformType = package.Installer.Platforms,
                    DownloadUrl = new Uri(ServiceStandIn.BaseUri(http),
                        string.Format(CultureInfo.InvariantCulture, SoftwareClient.PackageContentRoute, packageUid)).AbsoluteUri,
                    PackageLastUpdateCheck = package.Installer.PackageLastUpdateCheck,
                })
                : Results.NotFound());

        // Range and If-Range are answered by the file result: 206 with Content-Range, or 200 with the whole package.
        api.MapGet(ForPackage(SoftwareClient.PackageContentRoute), (Guid packageUid) =>
            catalog.Find(packageUid) is { } package
                ? Results.File(package.Content, "application/octet-stream", enableRangeProcessing: true,
                    lastModified: package.Installer.PackageLastModified is { } modified
                        ? new DateTimeOffset(DateTime.SpecifyKind(modified, DateTimeKind.Utc))
                        : catalog.DefinitionUpdateTime,
                    entityTag: new EntityTagHeaderValue($"\"{package.Sha256}\""))
                : Results.NotFound());

        api.MapPost(ForPackage(SoftwareClient.PackageHashFailedRoute), (Guid packageUid) =>
            catalog.Find(packageUid) is { } package
                ? ServiceStandIn.Json(new AppRehashReponse
                {
                    ContentHash = new ContentHash(ContentHashAlgorithm.Sha256, Convert.ToHexStringLower(SHA256.HashData(package.Content))),
                    DownloadSize = package.Content.Length,
                    AppDisplayVersion = package.Installer.AppDisplayVersion,
                })
                : Results.NotFound());

        api.MapPost(ForPackage(SoftwareClient.PackageInstallerAuthorizationRoute), async (Guid packageUid, HttpRequest http) =>
        {
            if (catalog.Find(packageUid) is not { } package)
                return Results.NotFound();
            if (await ServiceStandIn.ReadAsync<CatalogInstallerAuthorizationRequest>(http) is not { ArtifactSha256: not null, NormalizedArguments: not null } request
                || !Enum.IsDefined(request.InstallerKind) || !Enum.IsDefined(request.OperationIdentity) || !Enum.IsDefined(request.Interaction))
                return Results.BadRequest();
            // Only the catalog's own package is authorized to run.
            if (!request.ArtifactSha256.AsSpan().SequenceEqual(Convert.FromHexString(package.Sha256)))
                return Results.Conflict();

            var now = DateTimeOffset.UtcNow;
            var payload = new CatalogInstallerAuthorizationPayload(1, KeyId(signingKey), ServiceStandIn.Issuer(http), InstallerAuthorizationAudience,
                (package.Installer.IsBeta ? PrivilegedProductChannel.Beta : PrivilegedProductChannel.Stable).ToString(),
                Guid.NewGuid(), request.ForegroundOperationId, request.PrivilegedSessionId, packageUid, package.Installer.AppDisplayVersion,
                catalog.DefinitionUpdateTime.ToUnixTimeSeconds(), request.ArtifactSha256, request.InstallerKind, request.OperationIdentity,
                request.Interaction, request.NormalizedArguments, now, now, now + InstallerAuthorizationLifetime, request.InstallScope);
            var signature = HMACSHA256.HashData(signingKey, JsonSerializer.SerializeToUtf8Bytes(payload, JsonHelper.DefaultJsonSerializer));
            return ServiceStandIn.Json(new CatalogInstallerAuthorization(payload, signature));
        });

        api.MapGet("/" + SoftwareClient.CatalogCacheRoute, (DateTimeOffset? ifDefinitionUpdateTimeOlder, InstallPlatformType? platforms, HttpRequest http) =>
            ifDefinitionUpdateTimeOlder is { } known && catalog.DefinitionUpdateTime <= known
                ? Results.NoContent()
                : ServiceStandIn.Json(catalog.Cache(platforms ?? InstallPlatformType.Unknown, ServiceStandIn.BaseUri(http))));

        app.MapPost("/" + SoftwareClient.SubmissionRedirectRoute, async (HttpRequest http) =>
                await ServiceStandIn.ReadAsync<SubmitAppRequest>(http) is { AppName.Length: > 0 } request
                    ? ServiceStandIn.Json(new SubmissionUrlResponse(QueryHelpers.AddQueryString(
                        new Uri(ServiceStandIn.BaseUri(http), SubmissionPagePath + "/new").AbsoluteUri,
                        new Dictionary<string, string?> { ["appName"] = request.AppName, ["version"] = request.DisplayVersion })))
                    : Results.BadRequest())
            .WithMetadata(new CallerRequirement(ApiKeyAllowed: false));

        // The page a submission URL opens in the browser (plain text: the stand-in has no submission form).
        app.MapGet($"/{SubmissionPagePath}/{{id}}", (string id, HttpRequest http) =>
            Results.Text($"QuickInstaller service stand-in: submission {id}{http.QueryString}"));
    }

    /// <summary>Where a submission opens: the stand-in's submission page, {0} being the submission id.</summary>
    private static string SubmissionUrlFormat(HttpRequest http) => new Uri(ServiceStandIn.BaseUri(http), SubmissionPagePath + "/").AbsoluteUri + "{0}";

    /// <summary>Names the signing key without giving it away: the start of its SHA-256.</summary>
    private static string KeyId(byte[] signingKey) => "stand-in-" + Convert.ToHexStringLower(SHA256.HashData(signingKey))[..16];
}
