/*
 * Starts the built agent program as a separate process through AgentRun and checks what it did.
 * Checks read the agent's console output and the requests the BcopServer in the run recorded per
 * endpoint. The cases are: the check command with a right and a wrong key, and the default
 * command's registration, keep-alives and stop reports. Further cases are polled jobs from
 * download to completion, cleanup of old files at start, and the reporting of updater results that
 * arrive on a named pipe. A run is disposed at the end of each test; stopping is expected to give
 * exit code 0.
 */
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using BriteNor.BCOP.Update;

namespace BCOP.Tests;

/// <summary>
/// The agent program's jobs, run as the built program against the BCOP Management Server stand-in.
/// </summary>
public class AgentCheckTests
{
    [Fact]
    public async Task Check_reports_the_server_with_the_right_key_and_fails_with_a_wrong_one()
    {
        using var run = new AgentRun();

        // The first argument is the access key the agent sends. With a wrong key the server
        // answers 401 before recording anything, which the check command turns into a non-zero
        // exit code.
        run.Start(AgentRun.AccessKey, "check");
        Assert.Equal(0, await run.WaitForExitAsync());
        Assert.Contains("Running BCOPAgent v", run.Output);
        Assert.Contains("BCOP Management - Copyright", run.Output);
        // The server's name and version from the run's settings, printed as "name vversion".
        Assert.Contains("Connected to: Stand-in v9.9", run.Output);
        Assert.Single(run.Reports("AgentServices_CheckAuthenticatedConnection"));

        run.Start("wrong-key", "check");
        Assert.NotEqual(0, await run.WaitForExitAsync());
        Assert.Contains("Unable to connect to server", run.Output);
    }
}

public class AgentServiceTests
{
    [Fact]
    public async Task Default_command_registers_keeps_alive_and_reports_its_stop()
    {
        using var run = new AgentRun();

        run.Start();
        // The first keep-alive must arrive before the agent is stopped, within the 90 given here.
        await run.WaitUntil(() => run.Reports("AgentServices_KeepAlive").Any(), "a keep-alive", 90);
        Assert.Equal(0, await run.StopAsync());

        Assert.Contains("Running BCOPAgent v", run.Output);
        // With exactly one company on the server the agent takes it without matching names.
        Assert.Contains("Use CompanyId of single defined company: BCOP Server (ID: c0ffee)", run.Output);
        Assert.Contains("No update job to report back on", run.Output);
        // The server expands string-encoded JSON members, so additionalInfo can be indexed here.
        // Features stays a comma-separated string and is sorted, since its order is not fixed.
        var registration = run.Reports("AgentServices_RegisterAgent").Single().Body;
        Assert.Equal(Environment.MachineName, (string?)registration["machineName"]);
        Assert.Equal(
            ["ChangeServiceState", "GenerateSystemReport", "TriggerRescan", "UpdateAgent", "UpdateApps", "UpdateLicense"],
            registration["additionalInfo"]!["features"]!.GetValue<string>().Split(',').Order());
        Assert.NotNull(registration["additionalInfo"]!["operatingSystem"]);
        // The server only sets LastKeepAlive for a machine that registered first; otherwise it
        // answers 404.
        Assert.NotNull(run.Server.Agents[Environment.MachineName].LastKeepAlive);
        await run.WaitUntil(() => run.Reports("AgentServices_ReportAgentStopped").Any(), "the stop reports", 5);
        Assert.Single(run.Reports("AgentServices_ReportAgentStopping"));
    }
}

public class AgentJobTests
{
    /// <summary>
    /// Job 11 has two files whose decoded contents are checked below. Job 12's file name climbs out
    /// of its job folder, job 13 has an unknown type, and job 14 runs an executor that fails here.
    /// None names a machine, so the agent receives all four in one poll.
    /// </summary>
    private const string Jobs = """
        [
          { "agentTaskId": 11, "jobReferenceNo": 110, "type": "TriggerRescan",
            "files": [ { "name": "one.app", "contents": "AQI=" }, { "name": "two.txt", "contents": "aGk=" } ] },
          { "agentTaskId": 12, "type": "TriggerRescan", "files": [ { "name": "../../outside.txt", "contents": "AQI=" } ] },
          { "agentTaskId": 13, "type": "NoSuchJob" },
          { "agentTaskId": 14, "type": "GenerateSystemReport" }
        ]
        """;

    [Fact]
    public async Task Polled_jobs_download_their_files_run_and_are_marked_completed()
    {
        using var run = new AgentRun(Jobs);

        run.Start();
        // All four jobs, failed ones included, must be marked completed.
        await run.WaitUntil(() => run.Reports("AgentServices_MarkJobCompleted").Count() == 4, "four completed jobs");
        Assert.Equal(0, await run.StopAsync());

        JsonNode Completion(int jobId) => run.Reports("AgentServices_MarkJobCompleted").Single(report => (int)report.Body["jobId"]! == jobId).Body["jobInformation"]!;

        // Files land in _work/<job type>/job_<agentTaskId> under the agent directory.
        var jobDirectory = Path.Combine(run.AgentDirectory, "_work", "TriggerRescan", "job_11");
        Assert.Equal([1, 2], File.ReadAllBytes(Path.Combine(jobDirectory, "one.app")));
        Assert.Equal("hi", File.ReadAllText(Path.Combine(jobDirectory, "two.txt")));
        var output = run.Reports("AgentServices_ReportJobOutput").Single(report => (int)report.Body["jobId"]! == 11).Body["jobInformation"]!;
        // The download summary comes as job output, separate from the completion message.
        Assert.Equal("1 extension app, 1 other file downloaded.", (string?)output["message"]);
        Assert.Equal("Success", (string?)Completion(11)["resultType"]);
        Assert.Equal("Rescan triggered", (string?)Completion(11)["message"]);

        Assert.Equal("Error", (string?)Completion(12)["resultType"]);
        Assert.Contains("resolves outside of the job work directory", (string?)Completion(12)["message"]);
        // ../../ from job_12 would resolve to _work itself. The file must not appear there, and
        // the job must fail instead.
        Assert.False(File.Exists(Path.Combine(run.AgentDirectory, "_work", "outside.txt")));

        Assert.Equal("Error", (string?)Completion(13)["resultType"]);
        Assert.Contains("NoSuchJob not implemented", (string?)Completion(13)["message"]);

        // A Windows-only executor ends in the error its own code raises.
        Assert.Equal("Error", (string?)Completion(14)["resultType"]);
        Assert.StartsWith("ERROR: ", (string?)Completion(14)["message"]);
    }
}

public class AgentCleanupTests
{
    [Fact]
    public async Task Start_removes_the_updater_executable_and_job_folders_older_than_14_days()
    {
        using var run = new AgentRun();
        // An empty updater.exe and two job folders dated 15 and 13 days back, on either side of
        // the 14-day limit.
        var updater = Path.Combine(run.AgentDirectory, "updater.exe");
        File.WriteAllText(updater, "");
        var oldJob = Directory.CreateDirectory(Path.Combine(run.AgentDirectory, "_work", "UpdateApps", "job_1")).FullName;
        Directory.SetCreationTimeUtc(oldJob, DateTime.UtcNow.AddDays(-15));
        var newJob = Directory.CreateDirectory(Path.Combine(run.AgentDirectory, "_work", "UpdateApps", "job_2")).FullName;
        Directory.SetCreationTimeUtc(newJob, DateTime.UtcNow.AddDays(-13));

        run.Start();
        // Cleanup runs while the agent is up, so the test waits for it before stopping.
        await run.WaitUntil(() => !File.Exists(updater) && !Directory.Exists(oldJob), "the cleanup");
        Assert.Equal(0, await run.StopAsync());

        // The 13-day folder is younger than the limit and must survive.
        Assert.True(Directory.Exists(newJob));
    }
}

public class AgentUpdateReportTests
{
    [Fact]
    public async Task Start_reports_the_updaters_results_as_the_update_jobs_completion()
    {
        using var run = new AgentRun();
        // Two task results, one of them an error, which must turn the whole update job into an
        // error.
        var report = new ReportDTO
        {
            AgentTaskId = 21,
            JobReferenceNo = 210,
            TaskResults =
            [
                new() { TaskPackageIdentifier = "BCOPAgent", TaskDescription = "Agent", ResultMessage = "3 files copied." },
                new() { TaskPackageIdentifier = "Sample", TaskDescription = "Sample plugin", ResultIsError = true, ResultMessage = "Access denied." },
            ],
        };

        // The updater serves its report on this pipe when it restarts the agent.
        using var pipe = new NamedPipeServerStream("bcop-agent-update-results", PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        run.Start();
        // The agent connects to the pipe as a client when it starts; the wait is capped at 60
        // seconds.
        await pipe.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(60));
        // Writes the report as JSON, then disposes the server end of the pipe.
        pipe.Write(JsonSerializer.SerializeToUtf8Bytes(report));
        pipe.Dispose();

        await run.WaitUntil(() => run.Reports("AgentServices_MarkJobCompleted").Any(), "the update job's completion");
        Assert.Equal(0, await run.StopAsync());

        var completion = run.Reports("AgentServices_MarkJobCompleted").Single().Body;
        Assert.Equal(21, (int)completion["jobId"]!);
        var information = completion["jobInformation"]!;
        Assert.Equal("Error", (string?)information["resultType"]);
        var message = (string)information["message"]!;
        // The message starts with the job's reference number and names each task as "[identifier]
        // description".
        Assert.StartsWith("Errors in agent update job 210.", message);
        Assert.Contains("[BCOPAgent] Agent", message);
        Assert.Contains(": Access denied.", message);
        // Three log entries are expected for the two task results.
        Assert.Equal(3, information["logEntries"]!.AsArray().Count);
    }
}
