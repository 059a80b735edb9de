/*
 * Stores an array as a JSON string holding its serialized text, so [1,2] is written as "[1,2]";
 * inner text null reads back as an empty array.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BriteNor.BCOP.Models.Json;

public class StringEncodedArrayJsonConverter<T> : JsonConverter<T[]>
{
    public override T[] Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => JsonSerializer.Deserialize<T[]>(reader.GetString() ?? "", options) ?? [];

    public override void Write(Utf8JsonWriter writer, T[] value, JsonSerializerOptions options)
        => writer.WriteStringValue(JsonSerializer.Serialize(value, options));
}
