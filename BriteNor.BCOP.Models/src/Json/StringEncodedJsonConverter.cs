/*
 * Stores one object as a JSON string holding its serialized text, read and written with the same
 * options; inner text null reads back as new T().
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BriteNor.BCOP.Models.Json;

public class StringEncodedJsonConverter<T> : JsonConverter<T> where T : new()
{
    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => JsonSerializer.Deserialize<T>(reader.GetString() ?? "", options) ?? new T();

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        => writer.WriteStringValue(JsonSerializer.Serialize(value, options));
}
