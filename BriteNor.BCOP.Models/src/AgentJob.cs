namespace BriteNor.BCOP.Models;

/// <summary>
/// A job handed out by the BCOP Management Server for this agent to execute.
/// </summary>
public record AgentJob
{
    /// <summary>
    /// The job's identifier as text; older servers send the agent task id only here.
    /// </summary>
    public string JobIdentifier { get; init; } = "";

    public int? AgentTaskId { get; init; }

    public int? JobReferenceNo { get; init; }

    public JobType Type { get; init; } = JobType.None;

    public string Machine { get; init; } = "";

    public string Instance { get; init; } = "";

    public string Tenant { get; init; } = "";

    /// <summary>
    /// JSON text holding the job type's instructions, if any.
    /// </summary>
    public string? Instructions { get; init; }

    /// <summary>
    /// Falls back to parsing JobIdentifier when AgentTaskId is absent, as UpdateDTO does.
    /// </summary>
    public int GetVersionIndependentAgentTaskId() => AgentTaskId ?? int.Parse(JobIdentifier);

    /// <summary>
    /// Type and reference number, for example "TriggerRescan-42"; the agent task id stands in when
    /// no reference number is given.
    /// </summary>
    public string GetFullReference() => $"{Type}-{JobReferenceNo ?? GetVersionIndependentAgentTaskId()}";
}
