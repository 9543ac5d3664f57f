/*
 * Reads the client EULA from a JSON manifest resource in this assembly, matching property names
 * case-insensitively. It throws InvalidDataException when the resource is missing, the JSON is a
 * literal null, or IsValid rejects the result.
 */
using System.IO;
using System.Text.Json;
using FENDANIA.Models.Shared.V1.ClientUpdates;

namespace FENDANIA.App.UI.Services;

public static class EmbeddedClientEula
{
    public const string ResourceName = "QI.App.UI.ClientEula.json";

    public static ClientEulaDisclosure Load()
    {
        using var stream = typeof(EmbeddedClientEula).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidDataException("The embedded client EULA is missing.");
        var terms = JsonSerializer.Deserialize<ClientEulaDisclosure>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        if (terms is null || !terms.IsValid()) throw new InvalidDataException("The embedded client EULA is invalid.");
        return terms;
    }
}
