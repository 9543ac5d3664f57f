using System;
using System.Dynamic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalnoRia.Core.Common.IO;

namespace ZalnoRia.Core.Common.Json
{
    /// <summary>
    /// Generic middle tier abstraction for loading JSON.settings from a static
    /// JSON file on disk.
    ///
    /// Files are stored in text format and use the default serialization settings.
    /// </summary>
    public class JsonSettingsReader : IJsonSettingsReader
    {
        /// <summary>
        /// Path of the JSON file the settings are read from and written to
        /// </summary>
        public string ConfigurationFilePath { get; set; }

        private readonly string _sectionNameSuffix;
        private static readonly JsonSerializerOptions JsonSerializerSettings = JsonHelper.DefaultJsonSerializer;
        public JsonSettingsReader(string configurationFilePath, string sectionNameSuffix = "Settings")
        {
            ConfigurationFilePath = configurationFilePath;
            _sectionNameSuffix = sectionNameSuffix;
        }

        /// <summary>
        /// Exceptions are not caught - the caller should handle them
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns>An instance of T if found, otherwise default T instance. Returns null when the file is empty.</returns>
        public T Load<T>()
            where T : class, new()
        {
            return Load(typeof(T)) as T;
        }

        /// <summary>
        /// Exceptions are not caught - the caller should handle them
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns>An instance of T if found, otherwise default T instance.</returns>
        public T LoadSection<T>(string sectionName = "")
            where T : class, new()
        {
            return LoadSection(typeof(T), sectionName) as T;
        }

        public object Load(Type type)
        {
            // A missing file is not an error: callers get a default instance so first runs work
            // without a settings file.
            if(!File.Exists(ConfigurationFilePath))
                return Activator.CreateInstance(type);

            var json = File.ReadAllText(ConfigurationFilePath);
            if (!string.IsNullOrEmpty(json))
            {
                var result = JsonSerializer.Deserialize(json, type, JsonSerializerSettings);
                return result;
            }

            // An empty file returns null rather than a default instance, unlike a missing file.
            return null;
        }

        public object LoadSection(Type type, string sectionName = "")
        {
            if(!File.Exists(ConfigurationFilePath))
                return Activator.CreateInstance(type);

            var json = File.ReadAllText(ConfigurationFilePath);
            // An explicit section name wins; otherwise the suffix is stripped from the type name
            // and the result camel-cased, e.g. "DisplaySettings" becomes "display". With no suffix
            // the type name is used unchanged.
            var section = !string.IsNullOrEmpty(sectionName)
                ? sectionName
                : String.IsNullOrEmpty(_sectionNameSuffix) ? type.Name :
                ToCamelCase(type.Name.Replace(_sectionNameSuffix, string.Empty));
            if (!string.IsNullOrEmpty(json))
            {
                var parsedObjects = JsonSerializer.Deserialize<JsonElement>(json, JsonSerializerSettings);
                // Only the top-level property with exactly this name is looked up; a missing
                // section yields a new default instance rather than null.
                if (!parsedObjects.TryGetProperty(section, out var targetJson) || targetJson.ValueKind == JsonValueKind.Null)
                    return Activator.CreateInstance(type);

                // The section is serialized back to text and deserialized again so the same
                // options apply when binding to the requested type.
                return JsonSerializer.Deserialize(JsonSerializer.Serialize(targetJson), type, JsonSerializerSettings);
            }

            return Activator.CreateInstance(type);
        }

        private static string ToCamelCase(string text)
        {
            // Blank input yields an empty string, which then becomes the section key.
            if (!string.IsNullOrWhiteSpace(text))
                return text[0].ToString().ToLowerInvariant() + text.Substring(1);

            return string.Empty;
        }

        public void Save(
            object saveObject)
        {
            // Overwrites the whole file with this one object, so any other sections stored there
            // are lost.
            string json = JsonSerializer.Serialize(saveObject, JsonSerializerSettings);
            File.WriteAllText(ConfigurationFilePath, json);
        }
    }
}
