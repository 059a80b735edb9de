/*
 * Defines the request body for an OData command bound to the UploadAppEx tool-services endpoint.
 * The app package is kept as raw bytes and goes over JSON as a base64 string named "content". Its
 * metadata goes through a custom converter instead of default object serialization.
 */
using BriteNor.BCOP.Models.Json;
using BriteNor.BCOP.Models;
using System.Text.Json.Serialization;

namespace BriteNor.BCOP.Communication.Operations;

[Endpoint(Endpoint.ToolServices_UploadAppEx)]
public class UploadAppEx : ODataCommand<UploadAppEx.Request>
{
    public class Request
    {
        public required string AppId { get; init; }
        public required Version Version { get; init; }

        /// <summary>
        /// Kept out of JSON so the bytes are written only once, through Base64EncodedAppFile.
        /// </summary>
        [JsonIgnore]
        public byte[] AppFileContent { get; init; } = [];

        [JsonPropertyName("content")]
        public string Base64EncodedAppFile {
            get => Convert.ToBase64String(AppFileContent);
            init => AppFileContent = Convert.FromBase64String(value);
        }

        /// <summary>
        /// Uses StringEncodedJsonConverter instead of default object serialization; may be null.
        /// </summary>
        [JsonConverter(typeof(StringEncodedJsonConverter<AppDetails>))]
        public AppDetails? Details { get; init; }
    }

    /// <summary>
    /// Every member is nullable, so fields missing from the payload stay null rather than getting
    /// defaults.
    /// </summary>
    public class AppDetails
    {
        public string? Name                               { get; init; }
        public string? Publisher                          { get; init; }
        public bool? IsSourceIncluded                     { get; init; }
        public bool? IsRuntimePackage                     { get; init; }
        public bool? IsSigned                             { get; init; }
        public string? Target                             { get; init; }
        public Version? MinimumBaseApp                    { get; init; }
        public Version? MinimumPlatform                   { get; init; }
        public Version? MinimumRuntime                    { get; init; }
        public Version? RuntimePackageBuildPlatform       { get; init; }
        public string? CommitHash                         { get; init; }
        public string? SourceRepositoryUrl                { get; init; }
        public string? SourceCommit                       { get; init; }
        public string? BuildBy                            { get; init; }
        public string? BuildUrl                           { get; init; }
        public DateTime? BuildTimestamp                   { get; init; }
        public string? BuildCompilerVersion               { get; init; }
        public ExtendedExtensionAppInfo? ExtendedInfo     { get; init; }
        public IEnumerable<ExtensionDependency>? Dependencies { get; init; }
        public string? Filename                           { get; init; }
    }
}
