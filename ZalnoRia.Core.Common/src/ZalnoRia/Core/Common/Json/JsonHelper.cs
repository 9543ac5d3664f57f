/*
 * Serializes and deserializes JSON with System.Text.Json, using shared web-default options unless
 * the caller passes its own.
 */
using System.Text.Json;

namespace ZalnoRia.Core.Common.Json;

public static class JsonHelper
{
    /// <summary>Web defaults: camelCase names, case-insensitive reads, numbers read from strings.</summary>
    public static JsonSerializerOptions DefaultJsonSerializer { get; } = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Null options fall back to DefaultJsonSerializer.
    /// </summary>
    public static string GetJson<T>(T value, JsonSerializerOptions? options = null)
        => JsonSerializer.Serialize(value, options ?? DefaultJsonSerializer);

    /// <summary>
    /// The JSON literal null gives null; malformed text throws JsonException.
    /// </summary>
    public static T? ReadJson<T>(this string json, JsonSerializerOptions? options = null)
        => JsonSerializer.Deserialize<T>(json, options ?? DefaultJsonSerializer);
}
