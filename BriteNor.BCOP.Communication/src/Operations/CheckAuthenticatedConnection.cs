/*
 * Declares the authenticated connection check for its endpoint, sending a request with only the
 * inherited authenticated fields and reading back server info.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using BriteNor.BCOP.Models;

namespace BriteNor.BCOP.Communication.Operations;

[Endpoint(Endpoint.AgentServices_CheckAuthenticatedConnection)]
public class CheckAuthenticatedConnection : ODataCommand<CheckAuthenticatedConnection.Request, CheckAuthenticatedConnection.Response>
{
    public record Request : AuthenticatedRequest { }

    public record Response
    {
        public BcopServerInfo ServerInfo { get; set; } = default!;

        /// <summary>
        /// Unmapped reply properties are collected here rather than dropped.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement> ExtensionData { get; set; } = new();
    }
}
