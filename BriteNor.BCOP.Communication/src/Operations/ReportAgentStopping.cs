using System.Text.Json.Serialization;
using BriteNor.BCOP.Models.Json;

namespace BriteNor.BCOP.Communication.Operations
{
    /// <summary>
    /// Reports that a machine is stopping and not accepting or running jobs.
    /// </summary>
    [Endpoint(Endpoint.AgentServices_ReportAgentStopping)]
    public class ReportAgentStopping : ODataCommand<ReportAgentStopping.Request>
    {
        /// <summary>
        /// Request data for <see cref="ReportAgentStopping"/>
        /// </summary>
        public record Request : MachineRelatedRequest
        {
            /// <summary>
            /// Additional info on a machine going to stopping mode.
            /// </summary>
            [JsonConverter(typeof(StringEncodedJsonConverter<AdditionalDetails>))]
            public AdditionalDetails? AdditionalInfo { get; set; }
            
            /// <summary>
            /// Additional information explaining the reason for the agent change to stopping.
            /// </summary>
            public class AdditionalDetails
            {
                // make this a class so we can decide to define a more formal structure at a later time
                // right now we don't have a complete enough picture of what this agent stopping details looks like
            }
        }
    }
}
