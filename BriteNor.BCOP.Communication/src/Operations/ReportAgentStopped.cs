using System.Text.Json.Serialization;
using BriteNor.BCOP.Models.Json;

namespace BriteNor.BCOP.Communication.Operations
{
    /// <summary>
    /// Reports that a machine ran out of jobs to run and stopped.
    /// </summary>
    [Endpoint(Endpoint.AgentServices_ReportAgentStopped)]
    public class ReportAgentStopped : ODataCommand<ReportAgentStopped.Request>
    {
        /// <summary>
        /// Request data for <see cref="ReportAgentStopped"/>
        /// </summary>
        public record Request : MachineRelatedRequest
        {
            /// <summary>
            /// Additional info on a machine having stopped.
            /// </summary>
            [JsonConverter(typeof(StringEncodedJsonConverter<AdditionalDetails>))]
            public AdditionalDetails? AdditionalInfo { get; set; }
            
            /// <summary>
            /// Additional information explaining the reason for the agent having stopped.
            /// </summary>
            public class AdditionalDetails
            {
                // make this a class so we can decide to define a more formal structure at a later time
                // right now we don't have a complete enough picture of what this agent stopped details looks like
            }
        }
    }
}
