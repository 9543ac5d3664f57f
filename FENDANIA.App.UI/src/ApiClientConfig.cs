using System;
using System.Linq;
using System.Net.Http;
using ZalnoRia.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using FENDANIA.App.Models;
using FENDANIA.App.Web.Clients;
using FENDANIA.App.Web.Security;
using FENDANIA.Models.Shared;

namespace FENDANIA.App.UI;

/// <summary>
/// Factory extension for registering the QI authenticated API client into the DI container.
/// </summary>
public static class ApiClientConfig
{
    /// <summary>
    /// Registers the authenticated API client pipeline.
    /// Tokens are stored in a file under AppUserLocalStorageFolder.
    /// </summary>
    public static IServiceCollection ConfigureApiClient(
        this IServiceCollection services,
        string clientId,
        string scope,
        string apiKey)
    {
        // The API base URL comes from the settings; the authority uses
        // ClientServerSettings.HomePageUrl if valid, otherwise a fallback address.
        services.AddSingleton<IApiEndpointProvider>(sp =>
        {
            // The lambdas below read the settings on every call, so URL changes made after this
            // provider is resolved still take effect.
            var settings = sp.GetRequiredService<SettingsModel>();
            return new ApiEndpointProvider(
                () => settings.ServiceUrl,
                () => GetAuthorityAddress(settings));
        });

        // Tokens are stored in tokens.dat under the application's local storage folder.
        services.AddSingleton<IAuthTokenStore>(sp => new DpapiFileTokenStore(AppVariables.AppUserLocalStorageFolder, "tokens.dat"));

        services.AddSingleton<IUserContextService, UserContextService>();

        // ApiClient takes two HttpClient instances: one for the API and one for the authority.
        services.AddSingleton<HttpClient>(_ => new HttpClient());
        // Registration order matters: GetServices returns these in order, so the first is the API
        // client and the second the authority client. A plain HttpClient resolve gets the second
        // one.
        services.AddSingleton<HttpClient>(_ => new HttpClient());

        // Register the ApiClient as a singleton backed by both HttpClient registrations.
        services.AddSingleton(sp =>
        {
            var http = sp.GetServices<HttpClient>().First();
            var authHttp = sp.GetServices<HttpClient>().Skip(1).First();
            return new ApiClient(
                http,
                authHttp,
                apiKey,
                clientId,
                scope,
                sp.GetRequiredService<IAuthTokenStore>(),
                sp.GetRequiredService<IApiEndpointProvider>(),
                sp.GetRequiredService<ILoggerFactory>());
        });

        // Expose the same ApiClient singleton as IApiClient and IUserTokenProvider.
        services.AddSingleton<IApiClient>(sp => sp.GetRequiredService<ApiClient>());
        // Both interfaces resolve to the one ApiClient instance, so token state is shared.
        services.AddSingleton<IUserTokenProvider>(sp => sp.GetRequiredService<ApiClient>());

        return services;
    }

    // Returns the authority base URL (host of HomePageUrl).
    // Uses ClientSettings.HomePageUrl if it looks valid; otherwise default test path.
    private static Uri GetAuthorityAddress(SettingsModel settings)
    {
        // Any HomePageUrl that fails IsValidUrl(true) uses the fixed fallback address instead of
        // throwing.
        if (!settings.ClientServerSettings.HomePageUrl.IsValidUrl(true))
            return new Uri("https://test.product.example/");
        var baseUri = new Uri(settings.ClientServerSettings.HomePageUrl);
        return baseUri.GetHostUri();
    }
}
