/*
 * Reads and writes JSON files through FileHelper and JsonHelper, using shared web-style serializer
 * options unless the caller passes its own.
 */
namespace ZalnoRia.Core.Common.Json {
    using System.IO;
    using System.Text.Json;
    using System.Text.Json.Serialization;

    public static class JsonFileHelper {
        public static JsonSerializerOptions CreateSerializerOptions() {
            // Returns a copy of the shared settings, so callers can change it without altering the
            // defaults used by the read and save methods.
            return new(JsonSettings);
        }

        public static T? ReadJsonFile<T>(string fileName, JsonSerializerOptions? options = default) where T : class {
            // A missing file yields null instead of throwing.
            if (!File.Exists(fileName)) {
                return default;
            }


            var jsonInputString = FileHelper.ReadFileContent(fileName);
            var obj = JsonSerializer.Deserialize<T>(jsonInputString, options ?? JsonSettings);
            return obj!;
        }

        public static void SaveJsonFile<T>(T objectToSave, string fileName, JsonSerializerOptions? options = default) {
            var outString = JsonHelper.GetJson<T>(objectToSave, options ?? JsonSettings);
            FileHelper.WriteFileContent(fileName, outString);
        }

        /// <summary>
        /// Web defaults give camelCase names; turning off case-insensitive matching means JSON keys
        /// must match that casing exactly when read.
        /// </summary>
        private static readonly JsonSerializerOptions JsonSettings = new(JsonSerializerDefaults.Web) {
            WriteIndented = false,
            AllowTrailingCommas = true,
            PropertyNameCaseInsensitive = false,
            IgnoreReadOnlyProperties = true,
            IncludeFields = false,
            IgnoreReadOnlyFields = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };
    }
}
