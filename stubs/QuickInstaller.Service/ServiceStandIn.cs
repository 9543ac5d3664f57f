// Stand-in for the QuickInstaller web service, which is not in the tree. It answers the routes
// the project's own client classes call, computing each answer from the request and its data files.
using FENDANIA.ClientUpdate.Coordinator;
using FENDANIA.Models.Shared.V1.ClientUpdates;

namespace QuickInstaller.Service;

public static class ServiceStandIn
{
    public const string PackagePath = "client-updates/packages";

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var releases = ClientReleases.Load(app.Configuration["releases"] ?? Path.Combine(AppContext.BaseDirectory, "Data", "client-releases.json"));

        app.MapPost("/" + HttpClientUpdatePolicySource.CheckPath, (ClientUpdateCheckRequest request, HttpRequest http) =>
            releases.GetPolicy(request, new Uri($"{http.Scheme}://{http.Host}/{PackagePath}/")) is { } policy
                ? Results.Ok(policy)
                : Results.NotFound());
        app.MapGet($"/{PackagePath}/{{name}}", (string name) =>
            releases.GetPackage(Path.GetFileNameWithoutExtension(name)) is { } package
                ? Results.File(package, "application/zip")
                : Results.NotFound());
        return app;
    }
}
