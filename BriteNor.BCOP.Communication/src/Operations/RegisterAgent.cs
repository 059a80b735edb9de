/*
 * Registers an agent by posting its version and optional details about its machine and plugins.
 * Those details are sent as JSON text in a single string field. The reply carries server
 * information and agent state, and any other members are kept in ExtensionData.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

using BriteNor.BCOP.Models;
using BriteNor.BCOP.Models.Json;

namespace BriteNor.BCOP.Communication.Operations;

[Endpoint(Endpoint.AgentServices_RegisterAgent)]
public class RegisterAgent : ODataCommand<RegisterAgent.Request, RegisterAgent.Response>
{
    public record Request : MachineRelatedRequest
    {
        public required string AgentVersion { get; set; }
        
        [JsonConverter(typeof(StringEncodedJsonConverter<AdditionalDetails>))]
        public AdditionalDetails? AdditionalInfo { get; set; }
        
        /// <summary>
        /// Every member is nullable, so any detail can be left out of the encoded text.
        /// </summary>
        public class AdditionalDetails
        {
            public string? Features { get; set; }
            public DateOnly? AgentBuildLastModificationDate { get; set; }
            public DateTimeOffset? LastBoot { get; set; }
            public string? Timezone { get; set; }
            public string? OperatingSystem { get; set; }
            public IPlugin[]? EnabledPlugins { get; set; }
            public IPlugin[]? ObsoletePlugins { get; set; }
            public string[]? MissingPlugins { get; set; }
        }
    }

    public record Response
    {
        public BcopServerInfo ServerInfo { get; set; }
        public AgentStateDetails AgentState { get; set; }
        
        /// <summary>
        /// Collects reply members that match neither ServerInfo nor AgentState.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement> ExtensionData { get; set; } = [];
        
        public class AgentStateDetails
        {
            public DateTimeOffset? LastCheckedLongRunningQueries { get; set; }
        }
    }
}
