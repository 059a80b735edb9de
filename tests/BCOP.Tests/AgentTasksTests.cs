/*
 * Runs the agent's worker tasks inside the test process instead of as a separate program. The
 * first test builds the service container with the program's registrations and points it at the
 * run's server. It runs the job task once on three queued TriggerRescan jobs, then checks the
 * download summaries the task reports and how the instance-scan task reacts to a job task that
 * still had work. The second test drives TaskExecutionWorker with three counting tasks against a
 * loopback server. It checks how often each task runs and that stopping ends a blocked run without
 * stopping the application.
 */
using System.Net;
using BriteNor.BCOP.Agent.Tasks;
using BriteNor.BCOP.Agent.Workers;
using BriteNor.BCOP.Communication.Operations;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;

namespace BCOP.Tests;

/// <summary>
/// The agent's tasks and their scheduling, run in this process with the program's registrations.
/// </summary>
public class AgentTasksTests
{
    [Fact]
    public async Task Downloaded_files_are_counted_by_kind_and_a_busy_job_task_triggers_a_rescan()
    {
        // Job 901 has one or more files of every kind the summary counts; two license files differ
        // in extension and case. Of its three .zip files only one is counted as the updater. Job
        // 902 holds only unrecognised files, which are reported without the word "other". Job 903
        // expects "Updater-1.ZIP" to count as a package, not as the updater. No job names a
        // machine, so the server hands all three to whichever agent asks.
        using var run = new AgentRun("""
            [
              { "agentTaskId": 901, "type": "TriggerRescan", "files": [
                  { "name": "a.app", "contents": "" }, { "name": "b.bclicense", "contents": "" }, { "name": "c.FLF", "contents": "" },
                  { "name": "d.zip", "contents": "" }, { "name": "updater-1.zip", "contents": "" }, { "name": "updater-2.zip", "contents": "" },
                  { "name": "e.ps1", "contents": "" }, { "name": "f.txt", "contents": "" } ] },
              { "agentTaskId": 902, "type": "TriggerRescan", "files": [ { "name": "x.txt", "contents": "" }, { "name": "y.dat", "contents": "" } ] },
              { "agentTaskId": 903, "type": "TriggerRescan", "files": [ { "name": "Updater-1.ZIP", "contents": "" } ] }
            ]
            """);
        // The base path /BCOP is arbitrary, since the server only looks at what follows /ODataV4/
        // in the request path.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Connection:Server"] = $"http://127.0.0.1:{run.Port}/BCOP",
            ["Connection:Username"] = AgentRun.Username,
            ["Connection:WebServiceAccessKey"] = AgentRun.AccessKey,
        }).Build();
        var services = new ServiceCollection().AddLogging().AddBcopServices().AddBcopCommunication().AddBcopAgentTasks();
        services.AddCommunicationConfiguration(configuration).AddServicesConfiguration(configuration);
        using var provider = services.BuildServiceProvider();
        // Single() below also checks that each of the two tasks is registered exactly once.
        var tasks = provider.GetServices<IWorkerTask>().ToList();
        var retrieveJobs = tasks.OfType<RetrieveAndExecuteJobsTask>().Single();
        var scanInstances = tasks.OfType<ScanServerInstancesTask>().Single();

        // Before any job has run, the scan task must see no extra reason to run.
        Assert.False(scanInstances.HasAnotherReasonToRun(tasks));
        // One run fetches the jobs, which the server hands out without their files. It then
        // fetches each job's files by agentTaskId through GetJobFiles and reports the download
        // summary.
        await retrieveJobs.ExecuteAsync(CancellationToken.None);

        // The server stores jobInformation with its string-encoded JSON expanded, so the message
        // can be read by indexing.
        string Downloaded(int jobId) => (string)run.Reports("AgentServices_ReportJobOutput").Single(report => (int)report.Body["jobId"]! == jobId).Body["jobInformation"]!["message"]!;
        Assert.Equal("1 extension app, 2 license files, 2 packages, 1 script, 1 updater, 1 other file downloaded.", Downloaded(901));
        Assert.Equal("2 files downloaded.", Downloaded(902));
        Assert.Equal("1 package downloaded.", Downloaded(903));
        Assert.True(retrieveJobs.HadOngoingWork);
        Assert.True(scanInstances.HasAnotherReasonToRun(tasks));
        // The extra reason to run comes from the job task in the list passed in; without that task
        // there is none.
        Assert.False(scanInstances.HasAnotherReasonToRun(tasks.Except([retrieveJobs])));

        // Removes the work folder the three jobs downloaded into under the test's base directory.
        Directory.Delete(Path.Combine(AppContext.BaseDirectory, "_work", "TriggerRescan"), recursive: true);
    }

    [Fact]
    public async Task TaskExecutionWorker_runs_tasks_at_their_deadlines_and_again_while_they_have_work_and_stops_cleanly()
    {
        // Every request gets the same single-company reply, so InitCompanyId below settles on
        // company c1.
        using var server = new LoopbackServer(_ => (HttpStatusCode.OK, """{"value":[{"Id":"c1","Name":"Only"}]}"""));
        var services = new ServiceCollection().AddLogging().AddBcopCommunication();
        services.AddOptions<BriteNor.BCOP.Communication.Configuration.ConnectionOptions>().Configure(options => options.Server = server.Url);
        // The fast task's fourth run lasts until the stop and then ends in OperationCanceledException.
        var fast = new CountingTask(intervalMilliseconds: 100, busyRuns: 0, runCancelledAtStop: 4);
        // An hour-long interval means the slow task runs only once, at start, during this test.
        var slow = new CountingTask(intervalMilliseconds: 3_600_000, busyRuns: 0);
        // HadOngoingWork stays true through the third run, so the worker repeats this task until
        // run 4 reports no work.
        var busy = new CountingTask(intervalMilliseconds: 3_600_000, busyRuns: 3);
        services.AddSingleton<IWorkerTask>(fast).AddSingleton<IWorkerTask>(slow).AddSingleton<IWorkerTask>(busy);
        using var provider = services.BuildServiceProvider();
        var operationFactory = provider.GetRequiredService<IODataOperationFactory>();
        await operationFactory.Client.InitCompanyId(CancellationToken.None);
        var lifetime = new ApplicationLifetime(NullLogger<ApplicationLifetime>.Instance);
        var worker = new TaskExecutionWorker(NullLogger<TaskExecutionWorker>.Instance, lifetime, provider, operationFactory);

        await worker.StartAsync(CancellationToken.None);
        // Waits up to 10 seconds for the fast task to reach its fourth run, which blocks until the
        // stop.
        Assert.True(SpinWait.SpinUntil(() => fast.Runs >= 4, 10_000));
        await worker.StopAsync(CancellationToken.None);

        Assert.Equal(1, slow.Runs);
        Assert.Equal(4, busy.Runs);
        // The cancelled fourth run must not be treated as a failure that stops the application.
        Assert.False(lifetime.ApplicationStopping.IsCancellationRequested);
    }

    /// <summary>
    /// Counts its runs and reports work while Runs is at most busyRuns. With busyRuns 0 that is
    /// never the case after the first run. runCancelledAtStop 0 never matches, because ++Runs
    /// starts at 1.
    /// </summary>
    private class CountingTask(uint intervalMilliseconds, int busyRuns, int runCancelledAtStop = 0) : WorkerBase, IWorkerTask
    {
        public int Runs;
        public override uint Interval => intervalMilliseconds;
        public string Description => $"every {intervalMilliseconds} ms";
        public bool HadOngoingWork => Runs <= busyRuns;

        public async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            if (++Runs == runCancelledAtStop)
            {
                // Blocks on a pool thread until the worker cancels the token, then ends the run
                // with OperationCanceledException.
                await Task.Run(() => cancellationToken.WaitHandle.WaitOne());
                cancellationToken.ThrowIfCancellationRequested();
            }
        }
    }
}
