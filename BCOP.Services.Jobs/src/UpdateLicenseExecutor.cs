/*
 * Imports a license file into a server instance and keeps a copy next to that instance. Execute
 * expects exactly one job file and runs the import and the copy as PowerShell commands inside a
 * transcript. It gathers warnings in logEntries, which GetExecutionLogEntries later hands back.
 * The transcript is returned as an attachment only when errors occurred.
 */
using BriteNor.BCOP.Models;
using BriteNor.BCOP.Services;
using Microsoft.Extensions.Logging;

namespace BriteNor.BCOP.Services.Jobs;

/// <summary>
/// Executor for updating a Business Central license.
/// </summary>
[JobApiVersion("7.0")]
public class UpdateLicenseExecutor : IJobExecutor
{
    private IActiveAgentJob activeJob;
    private ILogger<UpdateLicenseExecutor> logger;
    private readonly AgentJob job;
    private readonly IInstanceAdminJobFacilitator instanceAdmin;
    private readonly LogEntries logEntries;

    public UpdateLicenseExecutor(IActiveAgentJob activeJob, ILogger<UpdateLicenseExecutor> logger, IInstanceAdminJobFacilitatorFactory facilitatorFactory)
    {
        this.activeJob = activeJob;
        this.logger = logger;
        this.job = this.activeJob.Job;
        this.instanceAdmin = facilitatorFactory.CreateFacilitator(this.activeJob);
        logEntries = new();
    }

    public async Task<string> Execute(IEnumerable<string> jobFiles, Action<string> progressUpdateCallback, CancellationToken cancellationToken)
    {
        activeJob.EnsureJobWorkDirectory();

        // Zero files and several files are both rejected before any instance work starts.
        if (jobFiles.Count() != 1)
        {
            throw new Exception(@$"Incorrect amount of job files supplied by server. Expected one license file exactly. Actual received no. of files: {jobFiles.Count()}");
        }

        instanceAdmin.EnsureServerInstanceRunning();
        var runner = await instanceAdmin.GetInstancePowershellRunner();

        string licenseFile = jobFiles.First();
        string licensePath = Path.Join(activeJob.JobWorkDirectory, licenseFile);
        // The stored copy takes the instance name and the license file's extension and sits in the
        // parent directory of the instance path; e.g. instance path C:\A\B, instance Main and
        // lic.flf give C:\A\Main.flf.
        string storedLicensePath = Path.Join(Path.GetDirectoryName(instanceAdmin.GetServerInstancePath())!, job.Instance + Path.GetExtension(licenseFile));
        // Collects notes on non-fatal problems, which are appended to the returned message.
        string additionalMentions = "";

        (await runner.StartTranscript(activeJob.LocalPowershellTranscriptPath)).Unwrap(logEntries);
        // A blank tenant becomes default, and every quoted value is escaped so that a quote inside
        // it, as in O'Brien, cannot end the string early; the finally stops the transcript even
        // when the import throws, and that exception then reaches the caller.
        try
        {
            (await runner.RunCommand(@$"Import-NAVServerLicense -Database 'NavDatabase' -Force -ServerInstance '{EscapeSingleQuoted(job.Instance)}' -Tenant '{EscapeSingleQuoted(string.IsNullOrWhiteSpace(job.Tenant) ? "default" : job.Tenant)}' -LicenseFile '{EscapeSingleQuoted(licensePath)}' ")).Unwrap(logEntries);
            // A failed copy does not fail the job: it is logged, added to logEntries as a warning
            // and appended to the result text.
            try
            {
                (await runner.RunCommand(@$"Copy-Item -Path '{EscapeSingleQuoted(licensePath)}' -Destination '{EscapeSingleQuoted(storedLicensePath)}' -Force")).Unwrap(logEntries);
            }
            catch (Exception ex)
            {
                additionalMentions += " Unable to store new license file in server instance directory.";
                logger.LogWarning("Unable to store new license file in server instance directory. Destination path: {LicensePath}. Error: {Message}", storedLicensePath, ex.Message);
                logEntries.AddWarning("Unable to store new license file in server instance directory. Destination path: " + storedLicensePath + ". Error: " + ex.Message, job.Instance);
            }
        }
        finally
        {
            (await runner.StopTranscript()).Unwrap(logEntries);
        }

        return "License imported without errors." + additionalMentions;
    }

    public async Task<LogEntries> GetExecutionLogEntries(bool errorsHaveOccurred, CancellationToken cancellationToken)
    {
        // CloneAndFlush hands back the collected entries, and Task.FromResult only wraps that
        // synchronous result.
        return await Task.FromResult(logEntries.CloneAndFlush());
    }

    public async Task<FileTransfers> GetExecutionOutputAttachments(bool errorsHaveOccurred, CancellationToken cancellationToken)
    {
        // Nothing is attached when the run had no errors.
        return errorsHaveOccurred
            ? await FileTransfers.FromFilesAsync([activeJob.LocalPowershellTranscriptPath], cancellationToken)
            : FileTransfers.Empty;
    }

    /// <summary>
    /// Escapes a value for use inside a single-quoted PowerShell string.
    /// </summary>
    private static string EscapeSingleQuoted(string? value)
        => value?.Replace("'", "''") ?? string.Empty;
}
