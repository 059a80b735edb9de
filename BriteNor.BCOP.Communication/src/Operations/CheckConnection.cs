/*
 * Declares the unauthenticated connection check for its endpoint, sending an empty request and
 * reading back server info.
 */
using BriteNor.BCOP.Models;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BriteNor.BCOP.Communication.Operations;

[Endpoint(Endpoint.ToolServices_CheckConnection)]
public class CheckConnection : ODataCommand<CheckConnection.Request, CheckConnection.Response>
{
    public record Request;

    public record Response
    {
        public BcopServerInfo ServerInfo { get; set; } = default!;

        /// <summary>
        /// Unmapped reply properties are collected here rather than lost.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement> ExtensionData { get; set; } = new();
    }
}
