/*
 * Writes an exception as an object with only message, source and stackTrace, so type, inner
 * exceptions and data are dropped. Null values come out as JSON null, and reading always throws
 * NotSupportedException.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BriteNor.BCOP.Models.Json;

internal class ExceptionJsonConverter : JsonConverter<Exception>
{
    public override Exception Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        throw new NotSupportedException("Reading exceptions from JSON is not supported.");
    }

    public override void Write(Utf8JsonWriter writer, Exception value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("message", value.Message);
        writer.WriteString("source", value.Source);
        writer.WriteString("stackTrace", value.StackTrace);
        writer.WriteEndObject();
    }
}
