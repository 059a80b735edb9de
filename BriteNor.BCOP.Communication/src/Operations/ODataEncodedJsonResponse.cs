/*
 * Models an OData reply whose value field holds JSON text rather than a JSON object. Value parses
 * that text on each read and returns a new T when it parses to null; writing Value serializes it
 * back into the string.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

using BriteNor.BCOP.Models.Json;

namespace BriteNor.BCOP.Communication.Operations;

public class ODataEncodedJsonResponse<T>
where T : new()
{
    [JsonPropertyName("@odata.context")]
    public string ODataContext { get; set; } = string.Empty;

    [JsonPropertyName("value")]
    public string StringEncodedJsonValue { get; set; } = string.Empty;

    [JsonIgnore]
    public T Value
    {
        get => JsonSerializer.Deserialize<T>(StringEncodedJsonValue, JsonSerializerOptionsDefaults.BCOData) ?? new();
        set => StringEncodedJsonValue = JsonSerializer.Serialize(value, JsonSerializerOptionsDefaults.BCOData);
    }
}
