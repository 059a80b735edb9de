/*
 * Tests the communication library directly: that each Endpoint value has one operation class, and
 * how BCODataClient fails over between its servers. It also covers how the client picks a company,
 * the retry helper, string-encoded JSON in requests and replies, plugin request names, and the
 * Delay helpers. ToolOperationTests then uses an operation factory as a tool does, against the
 * BcopServer of an AgentRun. Most client tests use LoopbackServer instances that answer every
 * request with a fixed status and body and count the requests.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using BriteNor.BCOP.Communication;
using BriteNor.BCOP.Communication.Configuration;
using BriteNor.BCOP.Communication.ODataClient;
using BriteNor.BCOP.Communication.Operations;
using BriteNor.BCOP.Communication.Tasks;
using BriteNor.BCOP.Models;
using BriteNor.BCOP.Models.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace BCOP.Tests;

public class CommunicationTests
{
    private const string OneCompany = """{"value":[{"Id":"c1","Name":"Only"}]}""";

    /// <summary>
    /// Fixed credentials suffice, since a loopback server answers every request the same way.
    /// </summary>
    private static BCODataClient Client(string server, string? alternativeServer = null)
        => new(NullLogger<BCODataClient>.Instance, Options.Create(new ConnectionOptions { Server = server, AlternativeServer = alternativeServer, Username = "u", WebServiceAccessKey = "k" }));

    [Fact]
    public void Every_endpoint_has_exactly_one_operation_class()
    {
        // Reflection over the concrete ODataOperation subclasses in the library's assembly.
        var operationTypes = typeof(ODataOperation).Assembly.GetTypes()
            .Where(type => type.IsSubclassOf(typeof(ODataOperation)) && !type.IsAbstract)
            .ToArray();

        var endpoints = operationTypes.Select(EndpointAttribute.GetEndpointForCommand).ToArray();

        // Sorted lists differ if an endpoint lacks a class or two classes share one, so this
        // checks exactly one each.
        Assert.Equal(Enum.GetValues<Endpoint>().Order(), endpoints.Order());
        Assert.Equal(Endpoint.ToolServices_UploadAppEx, EndpointAttribute.GetEndpointForCommand(typeof(UploadAppEx)));
        // Assert.Throws needs the exact type: a type without the attribute must throw a plain
        // Exception.
        Assert.Throws<Exception>(() => EndpointAttribute.GetEndpointForCommand(typeof(ODataOperation)));
    }

    [Fact]
    public async Task An_HTML_reply_switches_to_the_alternative_server()
    {
        // A 200 reply with HTML, such as a sign-in page, counts as failure. The client must switch
        // to the alternative server once, without retrying the primary.
        using var primary = new LoopbackServer(_ => (HttpStatusCode.OK, "<html>Sign in</html>"));
        using var alternative = new LoopbackServer(_ => (HttpStatusCode.OK, OneCompany));
        using var client = Client(primary.Url, alternative.Url);

        await client.InitCompanyId(CancellationToken.None);

        Assert.Equal("c1", client.CompanyId);
        Assert.Equal(ConfiguredServerType.Secondary, client.ActiveServer);
        Assert.Equal(1, primary.RequestCount);
    }

    [Fact]
    public async Task An_error_status_fails_over_for_good_but_401_does_not()
    {
        using var primary = new LoopbackServer(_ => (HttpStatusCode.InternalServerError, ""));
        using var alternative = new LoopbackServer(_ => (HttpStatusCode.NoContent, ""));
        using var client = Client(primary.Url, alternative.Url);

        // The first call hits the failing primary and moves on. The second must go straight to the
        // alternative, giving counts 1 and 2.
        await client.PostAsync("AgentServices_KeepAlive", new { }, CancellationToken.None);
        await client.PostAsync("AgentServices_KeepAlive", new { }, CancellationToken.None);

        Assert.Equal(ConfiguredServerType.Secondary, client.ActiveServer);
        Assert.Equal((1, 2), (primary.RequestCount, alternative.RequestCount));

        // A 401 is thrown to the caller with its status code, and the alternative server is never
        // contacted.
        using var unauthorized = new LoopbackServer(_ => (HttpStatusCode.Unauthorized, ""));
        using var unused = new LoopbackServer(_ => (HttpStatusCode.NoContent, ""));
        using var rejectedClient = Client(unauthorized.Url, unused.Url);
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => rejectedClient.PostAsync("AgentServices_KeepAlive", new { }, CancellationToken.None));
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
        Assert.Equal(0, unused.RequestCount);
    }

    /// <summary>
    /// A single company is taken whatever its name. Among several, "BCOP Management" wins although
    /// it comes third. With no match, or no companies, CompanyId stays null and the client is not
    /// initialized.
    /// </summary>
    [Theory]
    [InlineData(OneCompany, "c1")]
    [InlineData("""{"value":[{"Id":"1","Name":"CRONUS Demo"},{"Id":"2","Name":"Other"},{"Id":"3","Name":"BCOP Management"}]}""", "3")]
    [InlineData("""{"value":[{"Id":"1","Name":"Other"},{"Id":"2","Name":"Another"}]}""", null)]
    [InlineData("""{"value":[]}""", null)]
    public async Task InitCompanyId_takes_the_single_company_or_the_first_matching_pattern(string companies, string? expectedCompanyId)
    {
        using var server = new LoopbackServer(_ => (HttpStatusCode.OK, companies));
        using var client = Client(server.Url);

        await client.InitCompanyId(CancellationToken.None);

        Assert.Equal(expectedCompanyId, client.CompanyId);
        Assert.Equal(expectedCompanyId is not null, client.IsInitialized);
    }

    [Fact]
    public async Task ExecuteOperationWithRetries_gives_up_after_maxTries_and_throws_only_when_asked()
    {
        // Port 1 is never reached, as the operation throws before any request.
        using var client = Client("http://127.0.0.1:1/BCOP");
        var attempts = 0;
        Task Failing() { attempts++; throw new InvalidOperationException("down"); }

        // With one try the failure is swallowed by default.
        await client.ExecuteOperationWithRetries(Failing, "fail", CancellationToken.None, maxTries: 1);
        Assert.Equal(1, attempts);

        // Two more attempts raise the count from 1 to 3, and the last exception is rethrown with
        // its own type.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.ExecuteOperationWithRetries(Failing, "fail", CancellationToken.None, maxTries: 2, throwIfUnsuccessful: true));
        Assert.Equal(3, attempts);
    }

    [Fact]
    public void String_encoded_envelopes_carry_JSON_text()
    {
        // The value member holds the reply as JSON text inside a string. Unknown members such as
        // extra land in ExtensionData.
        var reply = JsonSerializer.Deserialize<ODataEncodedJsonResponse<RegisterAgent.Response>>(
            """{"value":"{\"serverInfo\":{\"name\":\"S\",\"version\":\"1\"},\"agentState\":{\"lastCheckedLongRunningQueries\":\"2024-01-02T03:04:05+00:00\"},\"extra\":1}"}""")!;
        Assert.Equal("S v1", reply.Value.ServerInfo.ToString());
        Assert.Equal(new DateTimeOffset(2024, 1, 2, 3, 4, 5, TimeSpan.Zero), reply.Value.AgentState.LastCheckedLongRunningQueries);
        Assert.True(reply.Value.ExtensionData.ContainsKey("extra"));

        var pluginRequest = new DoPluginRequest<EchoRequest, EchoRequest>.Request { PluginName = "P", OperationName = "O", Payload = new EchoRequest { Text = "hi" } };
        var json = JsonSerializer.Serialize(pluginRequest, JsonSerializerOptionsDefaults.BCOData);
        Assert.Contains("\"payload\":\"{\\u0022text\\u0022:\\u0022hi\\u0022}\"", json);
        Assert.Equal("hi", JsonSerializer.Deserialize<DoPluginRequest<EchoRequest, EchoRequest>.Request>(json, JsonSerializerOptionsDefaults.BCOData)!.Payload.Text);

        var completion = new MarkJobCompleted.Request { JobId = 3, JobInformation = new JobResult { Message = "done", ResultType = JobResultType.Success } };
        json = JsonSerializer.Serialize(completion, JsonSerializerOptionsDefaults.BCOData);
        var jobInformation = JsonDocument.Parse(json).RootElement.GetProperty("jobInformation");
        // jobInformation is also sent as a JSON string, not as an object.
        Assert.Equal(JsonValueKind.String, jobInformation.ValueKind);
        Assert.Equal("done", JsonSerializer.Deserialize<MarkJobCompleted.Request>(json, JsonSerializerOptionsDefaults.BCOData)!.JobInformation.Message);
        // A jobInformation string holding null still yields a non-null JobInformation.
        Assert.NotNull(JsonSerializer.Deserialize<MarkJobCompleted.Request>("""{"jobId":3,"jobInformation":"null"}""", JsonSerializerOptionsDefaults.BCOData)!.JobInformation);
    }

    [Fact]
    public async Task Plugin_requests_are_named_after_the_payload_type_or_the_caller()
    {
        using var run = new AgentRun();
        using var client = Client($"http://127.0.0.1:{run.Port}/BCOP");
        // Replaces the Authorization header with the run's credentials, as the client was built
        // with u and k.
        client.DefaultRequestHeaders.Authorization = new("Basic", Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes($"{AgentRun.Username}:{AgentRun.AccessKey}")));
        var requestor = new PluginDataRequestor(NullLogger<PluginDataRequestor>.Instance, new BcopOperationFactory { Client = client });

        // The server echoes the payload, so "back" proves the round trip through the string
        // encoding.
        var echo = await requestor.RequestPluginDataAsync<EchoRequest, EchoRequest>(new EchoRequest { Text = "back" }, CancellationToken.None);
        await requestor.RequestPluginDataAsync<Request, Request>(new Request(), CancellationToken.None);
        await requestor.RequestPluginDataAsync<Ping, Ping>(new Ping(), CancellationToken.None, "Caller");

        Assert.Equal("back", echo.Text);
        // Expected names: EchoRequest gives Echo, Request gives the calling method's name, and
        // Ping gives Ping although a caller name is passed.
        Assert.Equal(["Echo", nameof(Plugin_requests_are_named_after_the_payload_type_or_the_caller), "Ping"],
            run.Reports("AgentServices_DoPluginRequest").Select(report => (string?)report.Body["operationName"]));
        Assert.All(run.Reports("AgentServices_DoPluginRequest"), report => Assert.Equal("Tests", (string?)report.Body["pluginName"]));
    }

    [Fact]
    public async Task Delay_rejects_a_spread_as_large_as_the_delay_and_clamps_deadlines()
    {
        // A spread equal to the delay is rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => { _ = Delay.Random(100, 100, CancellationToken.None); });

        var watch = Stopwatch.StartNew();
        // Random(60, 20) must wait at least 40 ms; the bounds 35 and 5000 leave room for timer
        // imprecision.
        await Delay.Random(60, 20, CancellationToken.None);
        Assert.InRange(watch.ElapsedMilliseconds, 35, 5000);

        // A past deadline gives a task that has already completed; a future one with a cancelled
        // token gives a cancelled task.
        Assert.True(Delay.ForDeadline(DateTimeOffset.Now.AddDays(-1), CancellationToken.None).IsCompletedSuccessfully);
        Assert.True(Delay.ForDeadline(DateTimeOffset.Now.AddDays(100), new CancellationToken(canceled: true)).IsCanceled);
    }

    public class EchoRequest
    {
        public string Text { get; set; } = "";
    }

    /// <summary>
    /// Payload types whose names only test how plugin requests are named.
    /// </summary>
    public class Request;

    public class Ping;
}

/// <summary>
/// The tool operations, called as a tool calls them, against the BCOP Management Server stand-in.
/// </summary>
public class ToolOperationTests
{
    [Fact]
    public async Task A_tool_checks_the_connection_and_uploads_an_app_with_its_details()
    {
        using var run = new AgentRun();
        var factory = new BcopOperationFactory
        {
            Client = new BCODataClient(NullLogger<BCODataClient>.Instance, Options.Create(new ConnectionOptions
            {
                Server = $"http://127.0.0.1:{run.Port}/BCOP",
                Username = AgentRun.Username,
                WebServiceAccessKey = AgentRun.AccessKey,
            })),
        };
        // Picks the single company from the run's server settings before any operation is posted.
        await factory.Client.InitCompanyId(CancellationToken.None);

        var connection = await factory.Create<CheckConnection>().PostAsync(new CheckConnection.Request(), CancellationToken.None);
        // With no originalFilename the server names the stored upload appId_version.app in its
        // uploads folder, which the file check below relies on.
        await factory.Create<UploadAppEx>().PostAsync(new UploadAppEx.Request
        {
            AppId = "a1b2",
            Version = new Version(1, 2, 3, 4),
            AppFileContent = [1, 2, 3],
            Details = new UploadAppEx.AppDetails { Name = "Sample App", Publisher = "BriteNor", MinimumPlatform = new Version(24, 0) },
        }, CancellationToken.None);

        Assert.Equal("Stand-in v9.9", connection.Value.ServerInfo.ToString());
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(run.Root, "server", "uploads", "a1b2_1.2.3.4.app")));
        // Sent keeps the request as posted, so details is still the JSON string the client
        // encoded. minimumPlatform 24.0 must be written as "24.0".
        var details = run.Reports("ToolServices_UploadAppEx").Single().Sent!["details"]!.GetValue<string>();
        var parsed = JsonDocument.Parse(details).RootElement;
        Assert.Equal("Sample App", parsed.GetProperty("name").GetString());
        Assert.Equal("24.0", parsed.GetProperty("minimumPlatform").GetString());
    }
}
