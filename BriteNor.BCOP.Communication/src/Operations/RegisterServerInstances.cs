/*
 * Posts a machine-related request carrying a server instance scan, which the converter turns into
 * JSON text inside a string field; the call returns no result.
 */
using System.Text.Json.Serialization;

using BriteNor.BCOP.Models;
using BriteNor.BCOP.Models.Json;

namespace BriteNor.BCOP.Communication.Operations;

[Endpoint(Endpoint.AgentServices_RegisterServerInstances)]
public class RegisterServerInstances : ODataCommand<RegisterServerInstances.Request>
{
    public record Request : MachineRelatedRequest
    {
        [JsonConverter(typeof(StringEncodedJsonConverter<ServerInstanceScan>))]
        public ServerInstanceScan ServerInstanceInfo { get; set; }
    }
}
