/*
 * Posts a job-related request with no extra fields and reads the reply as a list of job files.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

using BriteNor.BCOP.Models;

namespace BriteNor.BCOP.Communication.Operations;

[Endpoint(Endpoint.AgentServices_GetJobFiles)]
public class GetJobFiles : ODataCommand<GetJobFiles.Request, GetJobFiles.Response>
{
    public record Request : JobRelatedRequest
    {
    }

    public class Response : List<JobFile>
    {
        [JsonExtensionData]
        public Dictionary<string, JsonElement> ExtensionData { get; set; } = [];
    }
}
