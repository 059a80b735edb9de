/*
 * Models an OData reply whose value field is an ordinary JSON value, defaulting to a new T.
 */
using System.Text.Json.Serialization;

namespace BriteNor.BCOP.Communication.Operations;

public class ODataResponse<T>
where T : new()
{
    [JsonPropertyName("@odata.context")]
    public string ODataContext { get; set; } = string.Empty;
    [JsonPropertyName("value")]
    public T Value { get; set; } = new();
}
