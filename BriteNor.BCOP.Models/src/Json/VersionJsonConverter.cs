/*
 * Maps System.Version to and from its dotted string, such as "1.2.3"; a null version is written as
 * JSON null.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BriteNor.BCOP.Models.Json;

public class VersionJsonConverter : JsonConverter<Version?>
{
    public override Version? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        string? value = reader.GetString();
        
        if (string.IsNullOrEmpty(value)) return null;
        if (value == "null") return null;
        // Empty text, the word null, or two quote characters read as null; any other text must be
        // a valid version, or Version.Parse throws.
        if (value == "\"\"") return null;
        
        return Version.Parse(value);
    }

    public override void Write(Utf8JsonWriter writer, Version? versionValue, JsonSerializerOptions options)
    {
        writer.WriteStringValue(versionValue?.ToString());
    }
}
