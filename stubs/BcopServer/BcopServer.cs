// Stand-in for the BCOP Management Server, a server that commands other machines and cannot be had
// here. It answers the OData web services the agent's operation classes call, in the shapes they
// read, checks the agent's Basic credentials and keeps real state: registered agents, a job queue
// loaded from a file, and everything the agents report.
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace BcopServerStandIn;

/// <summary>
/// Serves GET &lt;base&gt;/ODataV4/Company and POST &lt;base&gt;/ODataV4/&lt;Endpoint&gt; on
/// 127.0.0.1, whatever the base path.
/// </summary>
public sealed class BcopServer : IDisposable
{
    private const string ODataPathMarker = "/ODataV4/";
    private static readonly JsonSerializerOptions ReadableJson = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly StandInSettings settings;
    private readonly string dataDirectory;
    private readonly HttpListener listener = new();
    private readonly object stateLock = new();
    private readonly List<JsonObject> queuedJobs;
    private readonly List<JsonObject> handedOutJobs = [];
    private readonly List<Report> reports = [];
    private readonly Dictionary<string, AgentState> agents = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> lastCheckedLongRunningQueries = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A request the agent sent, with its string-encoded JSON members expanded.
    /// </summary>
    public record Report(DateTimeOffset Received, string Endpoint, JsonObject Body)
    {
        /// <summary>
        /// The request as it was sent, string-encoded JSON members left as strings.
        /// </summary>
        [JsonIgnore]
        public JsonObject? Sent { get; init; }
    }

    public class AgentState
    {
        public required JsonObject Registration { get; set; }
        public DateTimeOffset? LastKeepAlive { get; set; }
    }

    /// <param name="dataDirectory">Folder against which the relative paths of the settings are
    /// resolved.</param>
    public BcopServer(StandInSettings settings, string dataDirectory)
    {
        this.settings = settings;
        this.dataDirectory = dataDirectory;

        var jobsFile = ResolvePath(settings.JobsFile);
        queuedJobs = File.Exists(jobsFile)
            ? JsonNode.Parse(File.ReadAllText(jobsFile))!.AsArray().Select(job => job!.AsObject()).ToList()
            : [];
    }

    public IReadOnlyList<Report> Reports { get { lock (stateLock) return [.. reports]; } }

    public IReadOnlyDictionary<string, AgentState> Agents { get { lock (stateLock) return new Dictionary<string, AgentState>(agents); } }

    public void Start()
    {
        listener.Prefixes.Add($"http://127.0.0.1:{settings.Port}/");
        listener.Start();
        Log($"Listening on http://127.0.0.1:{settings.Port}/ with {queuedJobs.Count} queued job(s)");
        _ = Task.Run(AcceptRequests);
    }

    public void Dispose() => listener.Close();

    private async Task AcceptRequests()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }

            _ = Task.Run(() => HandleRequest(context));
        }
    }

    private void HandleRequest(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var request = context.Request;
            if (!HasValidCredentials(request.Headers["Authorization"]))
            {
                Log($"401 {request.HttpMethod} {request.Url?.AbsolutePath}: wrong credentials");
                response.StatusCode = (int)HttpStatusCode.Unauthorized;
                return;
            }

            var path = request.Url?.AbsolutePath ?? "";
            var markerIndex = path.IndexOf(ODataPathMarker, StringComparison.OrdinalIgnoreCase);
            var endpoint = markerIndex < 0 ? "" : path[(markerIndex + ODataPathMarker.Length)..];

            if (request.HttpMethod == "GET" && endpoint == "Company")
            {
                WriteJson(response, new JsonObject
                {
                    ["@odata.context"] = $"{request.Url?.GetLeftPart(UriPartial.Path)}/$metadata#Company",
                    ["value"] = JsonSerializer.SerializeToNode(settings.Companies),
                });
                return;
            }

            if (request.HttpMethod != "POST" || endpoint == "")
            {
                response.StatusCode = (int)HttpStatusCode.NotFound;
                return;
            }

            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            var body = JsonNode.Parse(reader.ReadToEnd())?.AsObject() ?? [];
            Record(endpoint, body);

            var reply = Answer(endpoint, body);
            if (reply is null)
            {
                response.StatusCode = (int)HttpStatusCode.NoContent;
                return;
            }

            // Commands with a response get an envelope whose value is the JSON text of the reply.
            WriteJson(response, new JsonObject
            {
                ["@odata.context"] = $"{request.Url?.GetLeftPart(UriPartial.Path)}/$metadata#Edm.String",
                ["value"] = reply.ToJsonString(),
            });
        }
        catch (KeyNotFoundException ex)
        {
            Log($"404: {ex.Message}");
            response.StatusCode = (int)HttpStatusCode.NotFound;
        }
        catch (Exception ex)
        {
            Log($"400: {ex.Message}");
            response.StatusCode = (int)HttpStatusCode.BadRequest;
        }
        finally
        {
            response.Close();
        }
    }

    /// <summary>
    /// The reply of a command, or null for commands that answer with a plain success.
    /// </summary>
    private JsonNode? Answer(string endpoint, JsonObject body)
    {
        switch (endpoint)
        {
            case "AgentServices_CheckAuthenticatedConnection":
            case "ToolServices_CheckConnection":
                return new JsonObject { ["serverInfo"] = ServerInfo() };

            case "AgentServices_RegisterAgent":
            {
                var machineName = MachineName(body);
                lock (stateLock)
                {
                    agents[machineName] = new AgentState { Registration = (JsonObject)body.DeepClone() };
                    return new JsonObject
                    {
                        ["serverInfo"] = ServerInfo(),
                        ["agentState"] = new JsonObject
                        {
                            ["lastCheckedLongRunningQueries"] = lastCheckedLongRunningQueries.GetValueOrDefault(machineName),
                        },
                    };
                }
            }

            case "AgentServices_KeepAlive":
                lock (stateLock)
                {
                    if (!agents.TryGetValue(MachineName(body), out var agent))
                        throw new KeyNotFoundException($"Machine {MachineName(body)} is not registered.");
                    agent.LastKeepAlive = DateTimeOffset.Now;
                }
                return null;

            case "AgentServices_RequestNextJob":
                return HandOutJobs(MachineName(body));

            case "AgentServices_GetJobFiles":
                return JobFiles(body["jobId"]!.GetValue<int>());

            case "AgentServices_DoPluginRequest":
                // Echoes the plugin's payload back, so a plugin receives the data it sent.
                return new JsonObject { ["payload"] = body["payload"]?.GetValue<string>() ?? "" };

            case "AgentServices_RegisterLongRunningQueries":
                if (body["longRunningQueryInfo"]?["lastChecked"]?.GetValue<string>() is { } lastChecked)
                {
                    lock (stateLock)
                        lastCheckedLongRunningQueries[MachineName(body)] = lastChecked;
                }
                return null;

            case "ToolServices_UploadLicense":
            case "ToolServices_UploadApp":
            case "ToolServices_UploadAppEx":
                StoreUpload(endpoint, body);
                return null;

            case "AgentServices_ReportAgentStopping":
            case "AgentServices_ReportAgentStopped":
            case "AgentServices_ReportJobOutput":
            case "AgentServices_MarkJobCompleted":
            case "AgentServices_RegisterServerInstances":
            case "AgentServices_RegisterServerInstancesPartial":
                return null;

            default:
                throw new KeyNotFoundException($"Unknown endpoint {endpoint}.");
        }
    }

    /// <summary>
    /// Hands out every queued job meant for this machine, or for any machine, and keeps it for
    /// GetJobFiles.
    /// </summary>
    private JsonArray HandOutJobs(string machineName)
    {
        lock (stateLock)
        {
            var jobs = queuedJobs.Where(job => string.IsNullOrEmpty(job["machine"]?.GetValue<string>())
                                               || string.Equals(job["machine"]!.GetValue<string>(), machineName, StringComparison.OrdinalIgnoreCase)).ToList();
            var handedOut = new JsonArray();
            foreach (var job in jobs)
            {
                queuedJobs.Remove(job);
                handedOutJobs.Add(job);

                var agentJob = (JsonObject)job.DeepClone();
                agentJob.Remove("files");
                agentJob["machine"] = machineName;
                handedOut.Add(agentJob);
            }

            return handedOut;
        }
    }

    private JsonNode JobFiles(int jobId)
    {
        lock (stateLock)
        {
            var job = handedOutJobs.FirstOrDefault(job => job["agentTaskId"]?.GetValue<int>() == jobId)
                      ?? throw new KeyNotFoundException($"Job {jobId} was not handed out.");
            return job["files"]?.DeepClone() ?? new JsonArray();
        }
    }

    private void StoreUpload(string endpoint, JsonObject body)
    {
        var fileName = body["originalFilename"]?.GetValue<string>()
                       ?? (body["appId"] is { } appId ? $"{appId}_{body["version"]}.app" : $"{endpoint}-{DateTimeOffset.Now:yyyyMMddHHmmssfff}.bin");
        var uploadsFolder = ResolvePath(settings.UploadsFolder);
        Directory.CreateDirectory(uploadsFolder);
        File.WriteAllBytes(Path.Combine(uploadsFolder, Path.GetFileName(fileName)), Convert.FromBase64String(body["content"]?.GetValue<string>() ?? ""));
        Log($"{endpoint}: stored {fileName}");
    }

    /// <summary>
    /// Keeps the request, logs it and appends it to the report file, with string-encoded JSON
    /// members expanded so that a user can read them.
    /// </summary>
    private void Record(string endpoint, JsonObject body)
    {
        var expanded = new JsonObject();
        foreach (var (name, value) in body)
        {
            expanded[name] = value is JsonValue jsonValue && jsonValue.TryGetValue<string>(out var text) && TryParseJson(text) is { } parsed
                ? parsed
                : value?.DeepClone();
        }

        var report = new Report(DateTimeOffset.Now, endpoint, expanded) { Sent = body };
        lock (stateLock)
        {
            reports.Add(report);
            File.AppendAllText(ResolvePath(settings.ReportFile), JsonSerializer.Serialize(report, ReadableJson) + Environment.NewLine);
        }

        Log($"{endpoint}: {expanded.ToJsonString(ReadableJson)}");
    }

    private bool HasValidCredentials(string? authorizationHeader)
    {
        var expected = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(settings.Username + ":" + settings.WebServiceAccessKey));
        return authorizationHeader == expected;
    }

    private JsonObject ServerInfo() => new() { ["name"] = settings.ServerName, ["version"] = settings.ServerVersion };

    private static string MachineName(JsonObject body) => body["machineName"]?.GetValue<string>() ?? "";

    private static JsonNode? TryParseJson(string text)
    {
        if (!text.StartsWith('{') && !text.StartsWith('['))
            return null;
        try
        {
            return JsonNode.Parse(text);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static void WriteJson(HttpListenerResponse response, JsonNode json)
    {
        var bytes = Encoding.UTF8.GetBytes(json.ToJsonString());
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
    }

    private string ResolvePath(string path) => Path.Combine(dataDirectory, path);

    private static void Log(string message) => Console.WriteLine($"[{DateTimeOffset.Now:HH:mm:ss.fff}] {message}");
}
