/*
 * Defines the payload for an app upload command: the raw file bytes are held in AppFileContent and
 * reach JSON only as base64 text under the "content" property.
 */
using System.Text.Json.Serialization;

namespace BriteNor.BCOP.Communication.Operations
{
    /// <summary>
    /// Uploads a <see cref="PluginVersionInfo.PluginType.Agent"/> APP file.
    /// </summary>
    [Endpoint(Endpoint.ToolServices_UploadApp)]
    public class UploadApp : ODataCommand<UploadApp.Request>
    {
        /// <summary>
        /// Request data for <see cref="UploadApp"/>
        /// </summary>
        public class Request
        {
            [JsonIgnore]
            public byte[] AppFileContent { get; init; } = [];

            [JsonPropertyName("content")]
            public string Base64EncodedAppFile
            {
                // Decoding on init fills AppFileContent, so deserialized requests carry bytes;
                // malformed base64 throws FormatException.
                init => AppFileContent = Convert.FromBase64String(value);
                get => Convert.ToBase64String(AppFileContent);
            }

            public string? OriginalFilename { get; init; }
        }
    }
}
