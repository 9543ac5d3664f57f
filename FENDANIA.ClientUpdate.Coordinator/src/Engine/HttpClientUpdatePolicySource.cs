using System.Net.Http.Json;
using System.Text.Json;
using FENDANIA.Models.Shared.V1.ClientUpdates;

namespace FENDANIA.ClientUpdate.Coordinator;

/// <summary>Asks the QuickInstaller service (the HttpClient's base address) which client release this client should run.</summary>
public sealed class HttpClientUpdatePolicySource(HttpClient httpClient)
{
    /// <summary>The service's client-update policy route, relative to the service address.</summary>
    public const string CheckPath = "api/v1/client-updates/check";

    public async Task<ClientUpdatePolicyResponse> GetPolicyAsync(ClientUpdateCheckRequest request, CancellationToken cancellationToken)
    {
        using var response = await httpClient.PostAsJsonAsync(CheckPath, request, JsonSerializerOptions.Web, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<ClientUpdatePolicyResponse>(JsonSerializerOptions.Web, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("The service returned no client-update policy.");
    }
}
