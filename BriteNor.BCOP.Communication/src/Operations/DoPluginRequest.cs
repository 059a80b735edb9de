/*
 * Wraps a call that names a plugin and an operation. Typed request and response objects travel as
 * JSON text inside a single "payload" string field. Each Payload getter parses that text and
 * returns a new instance when it parses to null. Each setter serializes its value and overwrites
 * the text.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

using BriteNor.BCOP.Models.Json;

namespace BriteNor.BCOP.Communication.Operations;

[Endpoint(Endpoint.AgentServices_DoPluginRequest)]
public class DoPluginRequest<TRequest, TResponse> : ODataCommand<DoPluginRequest<TRequest, TResponse>.Request, DoPluginRequest<TRequest, TResponse>.Response>
where TRequest : new()
where TResponse : new()
{
    public record Request : AuthenticatedRequest
    {
        public required string PluginName { get; set; }
        
        public required string OperationName { get; set; }
        
        [JsonPropertyName("payload")]
        public string StringEncodedJsonPayload { get; set; } = string.Empty;
        
        [JsonIgnore]
        public TRequest Payload
        {
            // Every read parses the text again and returns a fresh object, so changes made to it
            // are lost unless it is assigned back to Payload.
            get => JsonSerializer.Deserialize<TRequest>(StringEncodedJsonPayload, JsonSerializerOptionsDefaults.BCOData) ?? new();
            set => StringEncodedJsonPayload = JsonSerializer.Serialize(value, JsonSerializerOptionsDefaults.BCOData);
        }
    }
    public class Response
    {
        [JsonPropertyName("payload")]
        public string StringEncodedJsonPayload { get; set; } = string.Empty;
        
        [JsonIgnore]
        public TResponse Payload
        {
            get => JsonSerializer.Deserialize<TResponse>(StringEncodedJsonPayload, JsonSerializerOptionsDefaults.BCOData) ?? new();
            set => StringEncodedJsonPayload = JsonSerializer.Serialize(value, JsonSerializerOptionsDefaults.BCOData);
        }
        
        /// <summary>
        /// Keeps reply members other than payload that the serializer cannot match to a property.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement> ExtensionData { get; set; } = [];
    }
}
