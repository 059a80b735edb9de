/*
 * Handles JobType as a plain JSON string: read through its string constructor with JobType.None
 * used for null, written as its ToString text.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BriteNor.BCOP.Models.Json;

public class JobTypeJsonConverter : JsonConverter<JobType>
{
    public override JobType Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => new JobType(reader.GetString() ?? JobType.None);

    public override void Write(Utf8JsonWriter writer, JobType value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString());
}
