/*
 * Defines the license upload payload, which keeps the file as bytes and serializes it to JSON only
 * as base64 text under "content".
 */
using System.Runtime;
using System.Text.Json.Serialization;

namespace BriteNor.BCOP.Communication.Operations
{
    /// <summary>
    /// Uploads a license file.
    /// </summary>
    [Endpoint(Endpoint.ToolServices_UploadLicense)]
    public class UploadLicense : ODataCommand<UploadLicense.Request>
    {
        /// <summary>
        /// Request data for <see cref="UploadLicense"/>
        /// </summary>
        public record Request
        {
            private readonly byte[] licenseFileContent = [];

            [JsonIgnore]
            public byte[] LicenseFileContent
            {
                get => licenseFileContent;
                init => licenseFileContent = value;
            }

            [JsonPropertyName("content")]
            public string Base64EncodedLicenseFile
            {
                // Routes through LicenseFileContent's init accessor into the backing field;
                // decoding "AQID" yields bytes 1, 2, 3, and the getter re-encodes them on every
                // read.
                init => LicenseFileContent = Convert.FromBase64String(value);
                get => Convert.ToBase64String(LicenseFileContent);
            }
        }
    }
}
