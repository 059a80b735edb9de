// Part of the BCOP Management Server stand-in (see BcopServer.cs).
namespace BcopServerStandIn;

/// <summary>
/// Settings of the stand-in, read from its appsettings.json. Relative paths are taken from the
/// folder of the settings file.
/// </summary>
public class StandInSettings
{
    /// <summary>
    /// The stand-in listens on 127.0.0.1 at this port.
    /// </summary>
    public int Port { get; set; } = 7048;

    /// <summary>
    /// The Basic credentials the agent must send (its Connection:Username and WebServiceAccessKey).
    /// </summary>
    public string Username { get; set; } = "";
    public string WebServiceAccessKey { get; set; } = "";

    /// <summary>
    /// The server's identification in CheckAuthenticatedConnection, CheckConnection and
    /// RegisterAgent replies.
    /// </summary>
    public string ServerName { get; set; } = "";
    public string ServerVersion { get; set; } = "";

    /// <summary>
    /// Answer to the OData Company query.
    /// </summary>
    public List<CompanySetting> Companies { get; set; } = [];

    /// <summary>
    /// JSON array of queued jobs: agent job fields plus "files" ([{ "name", "contents" (base64) }]).
    /// A job with an empty "machine" goes to the first machine that asks.
    /// </summary>
    public string JobsFile { get; set; } = "jobs.json";

    /// <summary>
    /// Every request the agent sends is appended here as one JSON line.
    /// </summary>
    public string ReportFile { get; set; } = "reports.jsonl";

    /// <summary>
    /// Files received through UploadLicense, UploadApp and UploadAppEx are stored here.
    /// </summary>
    public string UploadsFolder { get; set; } = "uploads";

    public class CompanySetting
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
    }
}
