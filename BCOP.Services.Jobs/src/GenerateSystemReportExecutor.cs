/*
 * Runs PSScript.ps1 from the job work directory through the shared PowerShell runner and appends
 * its output to SystemReport.txt in the same directory. Results from the run are unwrapped into a
 * log-entry collection, which GetExecutionLogEntries hands back. The report file is always
 * returned as an attachment, and the PowerShell transcript is added only when errors occurred.
 */
using BriteNor.BCOP.Models;
using BriteNor.BCOP.Services.Powershell;
using Microsoft.Extensions.Logging;
using System.Management.Automation;

namespace BriteNor.BCOP.Services.Jobs;

[JobApiVersion("7.0")]
public class GenerateSystemReportExecutor : IJobExecutor
{
    #region Private Fields
    private IActiveAgentJob activeJob;
    private readonly ILogger<GenerateSystemReportExecutor> logger;

    private readonly AgentJob job;
    private readonly LogEntries logEntries;
    #endregion

    #region Constructors
    public GenerateSystemReportExecutor(IActiveAgentJob activeJob, ILogger<GenerateSystemReportExecutor> logger)
    {
        this.activeJob = activeJob;
        this.logger = logger;

        job = this.activeJob.Job;
        logEntries = new();
    }
    #endregion

    #region Private Properties
    private string PSScriptPath => Path.Join(this.activeJob.JobWorkDirectory, "PSScript.ps1");
    private string SystemReportPath => Path.Join(this.activeJob.JobWorkDirectory, "SystemReport.txt");
    #endregion

    #region IJobExecutor
    public async Task<string> Execute(IEnumerable<string> jobFiles, Action<string> progressUpdateCallback, CancellationToken cancellationToken)
    {
        activeJob.EnsureJobWorkDirectory();

        // The & call operator runs the script, and >> appends its output to the report file. Both
        // paths are single-quoted with embedded quotes doubled.
        var commands = new List<string>(1)
        {
             $"& '{EscapeSingleQuoted(PSScriptPath)}' >> '{EscapeSingleQuoted(SystemReportPath)}'",
        };

        (await RunPowershellCommands(commands)).Unwrap(logEntries);

        return "System report generated.";
    }

    public async Task<LogEntries> GetExecutionLogEntries(bool errorsHaveOccurred, CancellationToken cancellationToken)
    {
        // Returns the result of CloneAndFlush on the shared collection, wrapped in a completed
        // task.
        return await Task.FromResult(logEntries.CloneAndFlush());
    }

    public async Task<FileTransfers> GetExecutionOutputAttachments(bool errorsHaveOccurred, CancellationToken cancellationToken)
    {
        FileTransfers attachments = await FileTransfers.FromFilesAsync(new[] { SystemReportPath }, cancellationToken);
        // The transcript is attached only on failure, while the report is always attached.
        if (errorsHaveOccurred)
        {
            await attachments.AddFileAsync(activeJob.LocalPowershellTranscriptPath, cancellationToken);
        }
        return attachments;
    }
    #endregion

    #region Private Methods
    private async Task<PowershellResult> RunPowershellCommands(IEnumerable<string> commands)
    {
        return await PowershellRunnerCore.RunPowershellCommands(logger, commands);
    }

    /// <summary>
    /// Doubles single quotes for PowerShell single-quoted strings, so "it's" becomes "it''s". Null
    /// becomes an empty string.
    /// </summary>
    private static string EscapeSingleQuoted(string? value) => (value ?? string.Empty).Replace("'", "''");
    #endregion
}
