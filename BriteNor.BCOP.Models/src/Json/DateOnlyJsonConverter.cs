/*
 * Reads dates with DateOnly.Parse under the current culture and writes them as invariant
 * yyyy-MM-dd text.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BriteNor.BCOP.Models.Json;

public class DateOnlyJsonConverter : JsonConverter<DateOnly>
{
    public override DateOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null becomes an empty string, which DateOnly.Parse rejects with a
        // FormatException.
        return DateOnly.Parse(reader.GetString() ?? "");
    }

    public override void Write(Utf8JsonWriter writer, DateOnly dateOnlyValue, JsonSerializerOptions options)
    {
        writer.WriteStringValue(dateOnlyValue.ToString("yyyy'-'MM'-'dd", System.Globalization.CultureInfo.InvariantCulture));
    }
}
