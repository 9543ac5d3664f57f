/*
 * Maps System.Version to and from JSON strings: reading returns null for a non-string token or
 * unparsable text instead of throwing, and writing emits the version's string form.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalnoRia.Core.Common.Json
{
    public class JsonVersionConverter : JsonConverter<Version>
    {
        public bool HandleNull { get; }

        public override Version Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            string versionText;
            try
            {
                versionText = reader.GetString();
            }
            catch
            {
                return null;
            }

            // TryParse leaves version null on failure, so text such as "1.x" deserializes to null.
            Version.TryParse(versionText, out Version version);
            return version;
        }

        public override void Write(Utf8JsonWriter writer, Version value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value.ToString());
        }
    }
}
