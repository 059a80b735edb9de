using BriteNor.BCOP.Services.Jobs;

namespace BriteNor.BCOP.Models;

/// <summary>
/// Defines the result of a job
/// </summary> 
public record JobResult
{
    /// <summary>
    /// The Time and Date the job started.
    /// </summary>
    public DateTimeOffset StartDate { get; set; } = DateTimeOffset.Now;

    /// <summary>
    /// The Time and Date the job Finished.
    /// </summary>
    public DateTimeOffset FinishDate { get; set; }

    /// <summary>
    /// The corresponding Operation's phase 
    /// </summary> 
    public JobExecutionPhase Phase { get; set; } = JobExecutionPhase.Execution;

    /// <summary>
    /// The Results of the job, will be either Pending, Success or Error
    /// </summary> 
    public JobResultType ResultType { get; set; }

    /// <summary>
    /// A message, success or error detailing the results of the job.
    /// </summary> 
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// The length of the job run in milliseconds
    /// </summary>
    public double RunLengthMS => ( FinishDate - StartDate ).TotalMilliseconds;

    /// <summary>
    /// The log output from the job run
    /// </summary> 
    public LogEntries LogEntries { get; init; } = new LogEntries();

    /// <summary>
    /// The files attached to the job result.
    /// </summary>
    public FileTransfers Attachments { get; init; } = new FileTransfers();
}
