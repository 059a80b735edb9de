/*
 * Asks the server for jobs for this machine, runs each returned batch concurrently, then rescans
 * the server instances those jobs touched and asks again until the server returns an empty batch.
 * Each job passed to ExecuteJob gets an executor from the factory, has its files downloaded into
 * its work directory, is executed with progress reports posted in the background, and has its log
 * entries and attachments collected. Failures at any stage become an error result rather than
 * escaping. Each such job then adds a completion report, and all pending reports are awaited
 * before the job counts as done.
 */
using BriteNor.BCOP.Agent.Tasks.Exceptions;
using BriteNor.BCOP.Communication.Operations;
using BriteNor.BCOP.Models;
using BriteNor.BCOP.Services.Jobs;
using BriteNor.BCOP.Services.Scanners;

using Microsoft.Extensions.Logging;
using BriteNor.BCOP.Common.InfoProviders;

namespace BriteNor.BCOP.Agent.Tasks;

/// <summary>
/// Runs as a periodic worker task; HadOngoingWork exposes whether the last pass processed at least
/// one job.
/// </summary>
public class RetrieveAndExecuteJobsTask : WorkerBase, IWorkerTask
{
    private readonly ILogger<RetrieveAndExecuteJobsTask> logger;
    private readonly IODataOperationFactory operationFactory;
    private readonly IEnvironmentInfoProvider environmentInfo;

    private readonly IJobExecutorFactory jobExecutorFactory;

    private readonly IServerInstanceScanner serverInstanceScanner;

    private const int MAX_REPORT_TO_SERVER_TRIES = 10;

    /// <summary>
    /// Used by ExecuteJob with the source built from the job type and the exception message.
    /// </summary>
    private const string LOG_TEMPLATE = "Error in {LogSource}: {ExceptionMessage}";

    /// <summary>
    /// Used by ExecuteGuardedAsyncCode, whose return text repeats the same wording so it can be
    /// appended to a job message.
    /// </summary>
    private const string LOG_TEMPLATE_INNER = "Error while {Action}: {ExceptionMessage}";

    public RetrieveAndExecuteJobsTask(
        ILogger<RetrieveAndExecuteJobsTask> logger,
        IODataOperationFactory operationFactory,
        IEnvironmentInfoProvider environmentInfo,
        IJobExecutorFactory jobExecutorFactory,
        IServerInstanceScanner serverInstanceScanner)
    {
        this.logger = logger;
        this.operationFactory = operationFactory;
        this.environmentInfo = environmentInfo;
        this.jobExecutorFactory = jobExecutorFactory;
        this.serverInstanceScanner = serverInstanceScanner;
    }

    public override uint Interval => MIN;
    public string Description => "Check for Server Jobs";
    public bool HadOngoingWork { get; private set; }

    public void Initialize()
    {
    }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // A pass cancelled before it starts leaves HadOngoingWork at the value from the previous
        // pass.
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // ExecuteJobs returns false after any exception, so a failed pass reads as no ongoing
        // work.
        HadOngoingWork = await ExecuteJobs(cancellationToken);
    }

    private async Task<bool> ExecuteJobs(CancellationToken cancellationToken)
    {
        try
        {
            logger.LogDebug("Request the next job");

            // The same request object is reused for the first poll and every later poll in the
            // loop.
            var request = new RequestNextJob.Request { MachineName = environmentInfo.MachineName };
            var jobsProcessed = 0;
            var nextJobRequest = operationFactory.Create<RequestNextJob>();
            var pollResult = (await nextJobRequest.PostAsync(request, cancellationToken)).Value;

            // The list is never cleared between batches, so each scan gets every instance seen so
            // far in this pass, not only those from the latest batch.
            List<string> affectedInstances = new(pollResult.Count);

            while (pollResult.Count > 0)
            {
                // All jobs of one batch run at the same time; the next poll waits until every one
                // of them has finished.
                await Task.WhenAll(pollResult.Select(async job =>
                {
                    // None jobs are neither executed, counted, reported as completed nor added to
                    // the scan list.
                    if (job.Type == JobType.None)
                    {
                        return;
                    }

                    await ExecuteJob(job, cancellationToken);

                    // The jobs finish on different threads, so the shared list and counter are
                    // updated under a lock and atomically.
                    lock (affectedInstances)
                    {
                        // Empty instance names are skipped and duplicates collapse, e.g. jobs on
                        // A, A, B give the list [A, B].
                        if (!string.IsNullOrEmpty(job.Instance) && !affectedInstances.Contains(job.Instance))
                        {
                            affectedInstances.Add(job.Instance);
                        }
                    }

                    // ExecuteJob turns most failures into an error result, so jobs that ended in
                    // error still count here.
                    Interlocked.Increment(ref jobsProcessed);
                }));

                // The array is a snapshot taken after every job in the batch has finished, so no
                // lock is needed.
                await ScanAffectedServerInstances(affectedInstances.ToArray(), cancellationToken);
                // Cancellation during the pause throws, and the filtered catch below swallows it.
                await Task.Delay(500, cancellationToken);

                // There may be more jobs pending now that we freed up our slots. Check again!
                pollResult = (await nextJobRequest.PostAsync(request, cancellationToken)).Value;
            }

            // A batch holding only None jobs loops again but adds nothing to this count.
            logger.LogDebug("{JobsProcessed} jobs processed; no (more) jobs waiting", jobsProcessed);

            return jobsProcessed > 0;
        }
        catch when (cancellationToken.IsCancellationRequested)
        {
            // Ignore; exceptions occuring during shutdown can be safely ignored.
        }
        catch (Exception ex)
        {
            // A failure after some jobs already ran still returns false, so the count gathered so
            // far is lost.
            logger.LogError(ex, "Error in RetrieveAndExecuteJobsTask: {Message}", ex.Message);
        }

        return false;
    }

    private async Task ExecuteJob(AgentJob job, CancellationToken cancellationToken)
    {
        // The source groups log lines by job type, while the prefix names the single job and is
        // put in front of every log entry this method adds.
        var logSource = $"{nameof(ExecuteJob)} - {job.Type}";
        var logPrefix = $"{nameof(ExecuteJob)} - {job.GetFullReference()}: ";

        // The result object is replaced at each phase, so a failure leaves the result carrying the
        // phase that was reached.
        JobResult jobResult = new() { Phase = JobExecutionPhase.NotStarted };
        IJobExecutor? jobExecutor = null;
        IActiveAgentJob? activeJob = null;
        IEnumerable<string> jobFiles = [];
        // Collects report tasks so they can run alongside execution and be awaited together at the
        // end.
        List<Task> backgroundCommunication = [];

        try
        {
            // Start the mandated steps (download job files, start execution), then continue reporting while we execute the job...
            (jobExecutor, activeJob) = jobExecutorFactory.CreateJobExecutor(job);
            // With no executor, nothing is downloaded or run, and the job is still marked
            // completed as Success with Phase NotStarted.
            if (jobExecutor is not null)
            {
                logger.LogInformation("Job executor created for job {JobId} ({JobType})", job.GetFullReference(), job.Type);

                jobResult = new JobResult { Phase = JobExecutionPhase.PreparingFiles };

                try
                {
                    // The factory is expected to return an active job whenever it returns an
                    // executor.
                    jobFiles = await DownloadJobFiles(activeJob!, cancellationToken);
                }
                catch (Exception ex)
                {
                    // Wrapping marks this as a preparation failure, so the error handler does not
                    // ask the executor for outputs it never produced.
                    throw new TaskPreparationException($"Unable to download job files: {ex.Message}", ex);
                }

                // If downloading the job files happened without exceptions, report to the server that the files are available
                // and we're starting the job.
                // We enqueue this step as a background communications message, since we do not want the long start call to the Job Executor to be delayed
                // by this message...
                if (jobFiles.Any())
                {
                    jobResult.ResultType = JobResultType.Success;
                    jobResult.FinishDate = DateTimeOffset.Now; // Has not really finished, but we need a finish date...
                    // ReportJobOutput overwrites Message on the result it is given, which is why a
                    // fresh result is created for the execution phase right after.
                    backgroundCommunication.Add(
                        ReportJobOutput(
                            job,
                            jobResult,
                            GetDownloadedFilesDescription(jobFiles),
                            cancellationToken));
                }

                jobResult = new JobResult { Phase = JobExecutionPhase.Executing };

                // The report task is added to the list at once, so the final WhenAll waits for it,
                // and a failure inside it is logged instead of escaping.
                Action<string> updateReportMessage = message => backgroundCommunication.Add(ExecuteGuardedAsyncCode(
                    actionDescription: "reporting job progress",
                    code: async () =>
                {
                    // Each progress call builds its own result, so concurrent reports never share
                    // or overwrite one another's object.
                    var intermediateJobResult = new JobResult
                    {
                        Phase = JobExecutionPhase.Executing,
                        StartDate = jobResult.StartDate,
                        ResultType = JobResultType.Pending,
                        FinishDate = DateTimeOffset.Now,
                        LogEntries = (await jobExecutor.GetExecutionLogEntries(includeErrorLog: false, cancellationToken)).GetPrefixed(logPrefix, job.Instance)
                    };

                    // Enqueue report operation, because reporting must not delay the next execution step.
                    await ReportJobOutput(job, intermediateJobResult, message, cancellationToken);
                }));

                // The guarded calls append either nothing or an error line, so a failed log or
                // attachment fetch is noted in the message while the job stays Success.
                jobResult.Message = await jobExecutor.Execute(jobFiles, updateReportMessage, cancellationToken);
                jobResult.Message += await ExecuteGuardedAsyncCode(
                    actionDescription: "getting execution log entries",
                    code: async () => jobResult.LogEntries.AddRange((await jobExecutor.GetExecutionLogEntries(includeErrorLog: false, cancellationToken)).GetPrefixed(logPrefix, job.Instance)));
                jobResult.Message += await ExecuteGuardedAsyncCode(
                    actionDescription: "getting execution output attachments",
                    code: async () => jobResult.Attachments.AddRange(await jobExecutor.GetExecutionOutputAttachments(includeErrorLog: false, cancellationToken)));
            }

            // Also reached when no executor was created.
            jobResult.ResultType = JobResultType.Success;
            jobResult.FinishDate = DateTimeOffset.Now;
            // Only the text before the first blank line goes into the log entry. Without an
            // executor, Message is null and the entry holds the prefix alone.
            jobResult.LogEntries.AddInfo(logPrefix + jobResult.Message?.Split("\n\n", 2)[0], job.Instance);
            //^^ ...with just the first line of the text
        }
        catch (Exception ex)
        {
            // The phase is left as it was, showing where the job failed.
            jobResult.ResultType = JobResultType.Error;
            jobResult.FinishDate = DateTimeOffset.Now;

            // With an executor the failure is logged as a warning, and as an error when it
            // happened before an executor existed.
            if (jobExecutor is not null)
            {
                logger.LogWarning(LOG_TEMPLATE, logSource, ex.Message);

                // The error text opens the message and any failure from the output fetches below
                // is appended after it.
                jobResult.Message = $"ERROR: {ex.Message}\n";
                if (ex is not TaskPreparationException) // There are no outputs of the Job Executor in those cases...
                {
                    // In the error path the executor is asked to include its error log as well.
                    jobResult.Message += await ExecuteGuardedAsyncCode(
                        actionDescription: "getting execution log entries in error handler",
                        code: async () => jobResult.LogEntries.AddRange((await jobExecutor.GetExecutionLogEntries(includeErrorLog: true, cancellationToken)).GetPrefixed(logPrefix, job.Instance)));
                    jobResult.Message += await ExecuteGuardedAsyncCode(
                        actionDescription: "getting execution output attachments in error handler",
                        code: async () => jobResult.Attachments.AddRange(await jobExecutor.GetExecutionOutputAttachments(includeErrorLog: true, cancellationToken)));
                }

                // The warning entry keeps the exception as well as its prefixed message.
                jobResult.LogEntries.AddWarning(ex, logPrefix + ex.Message, job.Instance);
            }
            else
            {
                logger.LogError(LOG_TEMPLATE, logSource, ex.Message);

                jobResult.LogEntries.AddError(ex, logPrefix + ex.Message, job.Instance);
                jobResult.Message = $"ERROR: {ex.Message}";
            }
        }

        // The completion report goes last; an exception from it or from the unguarded download
        // report surfaces from WhenAll into ExecuteJobs.
        backgroundCommunication.Add(MarkJobCompleted(job, jobResult, cancellationToken));
        await Task.WhenAll(backgroundCommunication);
    }

    /// <summary>
    /// Returns an empty string on success, or one line with the action and the error message on
    /// failure, so callers can append the result to a job message unconditionally.
    /// </summary>
    private async Task<string> ExecuteGuardedAsyncCode(string actionDescription, Func<Task> code)
    {
        try
        {
            await code();
            return "";
        }
        catch (Exception ex)
        {
            logger.LogError(LOG_TEMPLATE_INNER, actionDescription, ex.Message);
            return $"Error while {actionDescription}: {ex.Message}\n";
        }
    }

    /// <summary>
    /// Builds a one-line summary by extension, e.g. a.app, b.APP, updater-1.zip and x.txt give 2
    /// extension apps, 1 updater and 1 other file; the package count drops to zero and is removed.
    /// </summary>
    private static string GetDownloadedFilesDescription(IEnumerable<string> jobFiles)
    {
        var filesExtensions = jobFiles.Select(file => Path.GetExtension(file).ToLower());
        var filesDescription = new Dictionary<string, int>
        {
            ["extension app"]  = filesExtensions.Count(ext => ext == ".app"),
            ["license file"]   = filesExtensions.Count(ext => ext == ".bclicense" || ext == ".flf"),
            ["package"]        = filesExtensions.Count(ext => ext == ".zip"),
            ["script"]         = filesExtensions.Count(ext => ext == ".ps1")
        };

        // The prefix check is case-sensitive while the extension check is not, and at most one
        // updater is counted even if several files match.
        if (jobFiles.Any(file => Path.GetFileName(file).StartsWith("updater-", StringComparison.InvariantCulture) && Path.GetExtension(file).Equals(".zip", StringComparison.InvariantCultureIgnoreCase)))
        {
            filesDescription.Add("updater", 1);
            filesDescription["package"] -= 1;
        }

        // Zero-count categories are dropped; if none is left, only the total is reported.
        filesDescription = filesDescription.Where(fileTypeCount => fileTypeCount.Value > 0).ToDictionary();
        if (filesDescription.Count == 0)
        {
            return $"{jobFiles.Count()} files downloaded.";
        }

        // Files outside every category make up the difference between the total and the summed
        // category counts.
        var remainingFilesCount = jobFiles.Count() - filesDescription.Sum(fileTypeCount => fileTypeCount.Value);
        if (remainingFilesCount > 0)
        {
            filesDescription.Add("other file", remainingFilesCount);
        }

        return string.Join(
            ", ", 
            filesDescription.Select(fileTypeCount => $"{fileTypeCount.Value} {fileTypeCount.Key}{(fileTypeCount.Value > 1 ? "s" : "")}")) 
            + " downloaded.";

    }

    /// <summary>
    /// Sends a progress update for a job, retried by the client; the given result's Message is
    /// replaced by the update text before sending.
    /// </summary>
    private async Task ReportJobOutput(AgentJob job, JobResult jobResult, string updateMessage, CancellationToken cancellationToken)
    {
        jobResult.Message = updateMessage;

        // Reports and the completion call identify the job by its version-independent id.
        var updateRequest = new ReportJobOutput.Request() { JobId = job.GetVersionIndependentAgentTaskId(), JobInformation = jobResult };
        var reportOutputOperation = operationFactory.Create<ReportJobOutput>();
        await operationFactory.Client.ExecuteOperationWithRetries(
            async () => await reportOutputOperation.PostAsync(updateRequest, cancellationToken),
            $"report output update for job {job.GetFullReference()}",
            cancellationToken);
    }

    private async Task MarkJobCompleted(AgentJob job, JobResult jobResult, CancellationToken cancellationToken)
    {
        var completeRequest = new MarkJobCompleted.Request() { JobId = job.GetVersionIndependentAgentTaskId(), JobInformation = jobResult };
        var reportBackOperation = operationFactory.Create<MarkJobCompleted>();
        await operationFactory.Client.ExecuteOperationWithRetries(
            async () => await reportBackOperation.PostAsync(completeRequest, cancellationToken),
            $"report job {job.GetFullReference()} as Completed",
            cancellationToken);
    }

    /// <summary>
    /// Writes each file the server returns for the job into the job work directory and returns
    /// their names as sent, not full paths; an empty response returns an empty list without
    /// creating the directory.
    /// </summary>
    protected async Task<IEnumerable<string>> DownloadJobFiles(IActiveAgentJob activeJob, CancellationToken cancellationToken)
    {
        var jobFilesRequest = new GetJobFiles.Request { JobId = activeJob.Job.GetVersionIndependentAgentTaskId() };

        var response = await operationFactory.Create<GetJobFiles>().PostAsync(jobFilesRequest, cancellationToken);
        var jobFiles = response.Value;
        if (!jobFiles.Any())
        {
            return [];
        }

        // The work directory is only ensured once there is at least one file to write.
        activeJob.EnsureJobWorkDirectory();

        List<string> savedFiles = new(jobFiles.Count);

        foreach (var jobFile in jobFiles)
        {
            // A file with the same name is overwritten, and a name resolving outside the directory
            // throws here, which the caller wraps as a preparation failure.
            await File.WriteAllBytesAsync(GetJobFilePath(activeJob.JobWorkDirectory, jobFile.Name), jobFile.Contents, cancellationToken);
            savedFiles.Add(jobFile.Name);
        }

        return savedFiles;
    }

    /// <summary>
    /// Resolves a file name under the work directory, using the current directory when none is set,
    /// and rejects names that escape it.
    /// </summary>
    private static string GetJobFilePath(string? workDirectory, string fileName)
    {
        var baseDirectory = Path.GetFullPath(string.IsNullOrEmpty(workDirectory) ? "." : workDirectory);
        // The trailing separator stops a sibling such as /work/job10 from passing the check for
        // /work/job1.
        var basePrefix = Path.EndsInDirectorySeparator(baseDirectory) ? baseDirectory : baseDirectory + Path.DirectorySeparatorChar;
        // For base /work/job1, sub/a.app resolves to /work/job1/sub/a.app and passes, while ../x
        // resolves to /work/x and throws.
        var filePath = Path.GetFullPath(Path.Join(baseDirectory, fileName));

        if (!filePath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Job file name '{fileName}' resolves outside of the job work directory.");
        }

        return filePath;
    }

    /// <summary>
    /// Scans only the named instances and posts the result as a partial registration; any failure
    /// is logged as a warning and swallowed so the job loop continues.
    /// </summary>
    private async Task ScanAffectedServerInstances(string[] serverInstances, CancellationToken cancellationToken)
    {
        if (serverInstances.Length == 0)
        {
            return; // No jobs executed, no instance is affected...
        }
        
        try
        {
            logger.LogDebug("Start scanning affected server instances");

            ServerInstanceScan serverInstanceScan = await serverInstanceScanner.RunServiceInstanceScan(serverInstances, cancellationToken);
            // A scan finished after cancellation is not sent to the server.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            logger.LogDebug("Finished scanning affected server instances");
            var sendScanOperation = operationFactory.Create<RegisterServerInstancesPartial>();
            var sendScanRequest = new RegisterServerInstancesPartial.Request { MachineName = environmentInfo.MachineName, ServerInstanceInfo = serverInstanceScan };
            await sendScanOperation.PostAsync(sendScanRequest, cancellationToken);
            logger.LogDebug("Sent partial server instance scan");
        }
        catch when (cancellationToken.IsCancellationRequested)
        {
            // Ignore exceptions during shutdown.
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Error in ScanAffectedServerInstances: {Message}", ex.Message);
        }
    }
}
