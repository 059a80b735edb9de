/*
 * Deploys apps on the job's server instance. It first makes sure the instance exists and is
 * running, then gets that instance's PowerShell runner. Inside a transcript, it runs PSScript.ps1
 * from the job work directory with the instance and tenant as arguments. Every runner result is
 * unwrapped into a shared log-entry collection that GetExecutionLogEntries returns. The
 * attachments are the Log-*.txt files in the work directory plus the transcript.
 */
using BriteNor.BCOP.Models;
using Microsoft.Extensions.Logging;
using System.Management.Automation;
using BriteNor.BCOP.Services.Powershell;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace BriteNor.BCOP.Services.Jobs;

[JobApiVersion("7.0")]
public class UpdateAppsExecutor : IJobExecutor
{
    #region Instructions
    /// <summary>
    /// The instructions are a bare list of apps rather than an object with named properties.
    /// </summary>
    public class UpdateInstructions : List<AppToUpdate>;

    /// <summary>
    /// The string properties default to empty strings, while the version properties stay null when
    /// absent.
    /// </summary>
    public class AppToUpdate
    {
        public string AppID { get; init; } = string.Empty;

        public string AppName { get; init; } = string.Empty;

        public string Branch { get; init; } = string.Empty;

        public string FromBranch { get; init; } = string.Empty;

        public string SyncOption { get; init; } = string.Empty;

        public Version? Version { get; init; }

        public Version? FromVersion { get; init; }

        public Version? BuildPlatformVersion { get; init; }


        /// <summary>
        /// BCOP Management Server might return additional attributes
        /// that we do not capture our class definition, e.g. UpdateBaseAppID.
        /// These are then automatically captured here.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement> ExtensionData { get; set; } = new();
    }
    #endregion

    #region Private Fields
    private IActiveAgentJob activeJob;
    private readonly ILogger<UpdateAppsExecutor> logger;

    private readonly AgentJob job;
    private readonly UpdateInstructions instructions;

    private readonly IInstanceAdminJobFacilitator instanceAdmin;

    private readonly LogEntries logEntries;
    #endregion

    #region Constructors
    public UpdateAppsExecutor(
        IActiveAgentJob activeJob,
        ILogger<UpdateAppsExecutor> logger,
        IInstanceAdminJobFacilitatorFactory facilitatorFactory)
    {
        this.activeJob = activeJob;
        this.logger = logger;

        job = this.activeJob.Job;
        instructions = this.activeJob.GetInstructions<UpdateInstructions>();

        // The facilitator is bound to this active job and supplies both instance checks and the
        // runner.
        instanceAdmin = facilitatorFactory.CreateFacilitator(this.activeJob);

        logEntries = new();
    }
    #endregion

    #region Private Properties
    private string PSScriptPath => Path.Join(activeJob.JobWorkDirectory, "PSScript.ps1");
    #endregion

    #region IJobExecutor
    public async Task<string> Execute(IEnumerable<string> jobFiles, Action<string> progressUpdateCallback, CancellationToken cancellationToken)
    {
        activeJob.EnsureJobWorkDirectory();

        instanceAdmin.EnsureServerInstanceExists();
        // The instance must be running before its PowerShell runner is requested.
        instanceAdmin.EnsureServerInstanceRunning();

        var runner = await instanceAdmin.GetInstancePowershellRunner();
        (await runner.StartTranscript(activeJob.LocalPowershellTranscriptPath)).Unwrap(logEntries);
        // The finally block stops the transcript even when the script result throws, so the
        // transcript file is closed before attachments are gathered.
        try
        {
            logger.LogDebug("Deployment script - START");
            progressUpdateCallback($"Start app deployment at {DateTimeOffset.Now:HH:mm:ss zzz (yyyy-MM-dd)}.");

            (await runner.RunCommand($"& '{EscapeSingleQuoted(PSScriptPath)}' -ServerInstance '{EscapeSingleQuoted(job.Instance)}' -Tenant '{EscapeSingleQuoted(string.IsNullOrWhiteSpace(job.Tenant) ? "default" : job.Tenant)}'")).Unwrap(logEntries);

            logger.LogDebug("Deployment script - FINISHED");
        }
        finally
        {
            (await runner.StopTranscript()).Unwrap(logEntries);
        }

        return "App deployment finished without fatal errors.";
    }

    public async Task<LogEntries> GetExecutionLogEntries(bool errorsHaveOccurred, CancellationToken cancellationToken)
    {
        return await Task.FromResult(logEntries.CloneAndFlush());
    }

    public async Task<FileTransfers> GetExecutionOutputAttachments(bool errorsHaveOccurred, CancellationToken cancellationToken)
    {
        // Searches only the top level of the work directory.
        var logFiles = Directory.GetFiles(activeJob.JobWorkDirectory, "Log-*.txt", SearchOption.TopDirectoryOnly).ToArray();
        FileTransfers attachments = await FileTransfers.FromFilesAsync(logFiles, cancellationToken);
        // The transcript is always attached, whether or not errors occurred.
        await attachments.AddFileAsync(activeJob.LocalPowershellTranscriptPath, cancellationToken);
        return attachments;
    }
    #endregion

    #region Private Methods
    /// <summary>
    /// Doubles single quotes for PowerShell single-quoted strings. Null becomes an empty string.
    /// </summary>
    private static string EscapeSingleQuoted(string? value) => (value ?? string.Empty).Replace("'", "''");
    #endregion
}
