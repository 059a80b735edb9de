using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using BriteNor.BCOP.Models;
using BriteNor.BCOP.Models.Json;

namespace BriteNor.BCOP.Communication.Operations
{
    /// <summary>
    /// Finish given job of the given machine with given exit code and send output.
    /// </summary>
    [Endpoint(Endpoint.AgentServices_ReportJobOutput)]
    public class ReportJobOutput : ODataCommand<ReportJobOutput.Request>
    {
        /// <summary>
        /// Request data for <see cref="ReportJobOutput"/>
        /// </summary>
        public record Request : JobRelatedRequest
        {
            /// <summary>
            /// Job result details
            /// </summary>
            [JsonConverter(typeof(StringEncodedJsonConverter<JobResult>))]
            public required JobResult JobInformation { get; init; }
        }
    }
}
