/*
 * Posts a machine-related request carrying the required long-running query collection, serialized
 * by its converter into JSON text inside a string field; the call returns no result.
 */
using System.Text.Json.Serialization;

using BriteNor.BCOP.Models;
using BriteNor.BCOP.Models.Json;

namespace BriteNor.BCOP.Communication.Operations;

[Endpoint(Endpoint.AgentServices_RegisterLongRunningQueries)]
public class RegisterLongRunningQueries : ODataCommand<RegisterLongRunningQueries.Request>
{
    public record Request : MachineRelatedRequest
    {
        [JsonConverter(typeof(StringEncodedJsonConverter<LongRunningQueryCollection>))]
        public required LongRunningQueryCollection LongRunningQueryInfo { get; set; }
    }

}
