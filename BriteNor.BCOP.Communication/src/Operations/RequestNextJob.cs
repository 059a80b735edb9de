using BriteNor.BCOP.Models;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using BriteNor.BCOP.Models.Json;

namespace BriteNor.BCOP.Communication.Operations
{
    /// <summary>
    /// Registers the requesting machine and assigns next available job, if any.
    /// </summary>
    [Endpoint(Endpoint.AgentServices_RequestNextJob)]
    public class RequestNextJob : ODataCommand<RequestNextJob.Request, RequestNextJob.Response>
    {
        /// <summary>
        /// Request data for <see cref="RequestNextJob"/>
        /// </summary>
        public record Request : MachineRelatedRequest;
        
        /// <summary>
        /// Response received from <see cref="RequestNextJob"/>
        /// </summary>
        public class Response : List<AgentJob>;

        /// <summary>
        /// An agent job with extension support
        /// </summary>
        /// <remarks>
        /// It is not documented exactly what the data in ExtensionData represent, so it is carried along as is
        /// without any further handling.
        /// </remarks>
        public record AgentJob : Models.AgentJob
        {
            /// <summary>
            /// Any additional properties of the job that are not mapped to a known member.
            /// </summary>
            [JsonExtensionData]
            public Dictionary<string, JsonElement>? ExtensionData { get; set; }
        }
    }
}
