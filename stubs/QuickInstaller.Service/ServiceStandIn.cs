// Stand-in for the QuickInstaller web service, which is not in the tree. It answers the routes
// the project's own client classes call, computing each answer from the request and its data files.
using System.Security.Cryptography;
using FENDANIA.ClientUpdate.Coordinator;
using FENDANIA.Models.Shared.V1.ClientUpdates;
using ZalnoRia.Core.Common.Json;

namespace QuickInstaller.Service;

public static class ServiceStandIn
{
    public const string PackagePath = "client-updates/packages";

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddSingleton<ReceivedItems>();
        var app = builder.Build();
        var releases = ClientReleases.Load(app.Configuration["releases"] ?? Path.Combine(AppContext.BaseDirectory, "Data", "client-releases.json"));
        var catalog = Catalog.Load(app.Configuration["catalog"] ?? Path.Combine(AppContext.BaseDirectory, "Data", "catalog.json"));
        // Signs the access tokens and the installer authorizations; a new one each start.
        var signingKey = RandomNumberGenerator.GetBytes(32);
        var signIn = new SignIn(app.Configuration, signingKey);
        signIn.RequireCallers(app);

        app.MapPost("/" + HttpClientUpdatePolicySource.CheckPath, (ClientUpdateCheckRequest request, HttpRequest http) =>
            releases.GetPolicy(request, new Uri($"{http.Scheme}://{http.Host}/{PackagePath}/")) is { } policy
                ? Results.Ok(policy)
                : Results.NotFound());
        app.MapGet($"/{PackagePath}/{{name}}", (string name) =>
            releases.GetPackage(Path.GetFileNameWithoutExtension(name)) is { } package
                ? Results.File(package, "application/zip")
                : Results.NotFound());

        signIn.Map(app);
        CatalogRoutes.Map(app, catalog, signingKey);
        ClientRoutes.Map(app, catalog, app.Services.GetRequiredService<ReceivedItems>());
        return app;
    }

    /// <summary>The service's own address, ending in a slash.</summary>
    public static Uri BaseUri(HttpRequest http) => new($"{http.Scheme}://{http.Host}{http.PathBase}/");

    /// <summary>The issuer of the stand-in's tokens and authorizations: its address without the trailing slash.</summary>
    public static string Issuer(HttpRequest http) => BaseUri(http).AbsoluteUri.TrimEnd('/');

    /// <summary>A JSON answer written with the options the clients read with.</summary>
    public static IResult Json<T>(T value, int statusCode = StatusCodes.Status200OK) =>
        Results.Json(value, JsonHelper.DefaultJsonSerializer, statusCode: statusCode);

    /// <summary>The JSON body read with the options the clients write with; null when it is missing or not JSON of that shape.</summary>
    public static async Task<T?> ReadAsync<T>(HttpRequest http) where T : class
    {
        try
        {
            return await http.ReadFromJsonAsync<T>(JsonHelper.DefaultJsonSerializer, http.HttpContext.RequestAborted);
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or InvalidOperationException)
        {
            return null;
        }
    }
}
