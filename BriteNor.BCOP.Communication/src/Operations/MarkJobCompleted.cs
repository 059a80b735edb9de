/*
 * Reports a finished job by posting a job-related request whose required job result is sent as
 * JSON text inside a string field.
 */
using System.Text.Json.Serialization;

using BriteNor.BCOP.Models;
using BriteNor.BCOP.Models.Json;

namespace BriteNor.BCOP.Communication.Operations;

[Endpoint(Endpoint.AgentServices_MarkJobCompleted)]
public class MarkJobCompleted : ODataCommand<MarkJobCompleted.Request>
{
    public record Request : JobRelatedRequest
    {
        [JsonConverter(typeof(StringEncodedJsonConverter<JobResult>))]
        public required JobResult JobInformation { get; init; }
    }
}
