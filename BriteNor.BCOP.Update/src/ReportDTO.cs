/*
 * Serializable report of one update job: its start time, task and job numbers, per-task results
 * and log files.
 */
namespace BriteNor.BCOP.Update;

[Serializable]
public class ReportDTO
{
    public DateTimeOffset InitiatedTimestamp { get; init; } = DateTimeOffset.Now;

    public int AgentTaskId { get; init; }

    public int JobReferenceNo { get; init; }

    public UpdateTaskResult[] TaskResults { get; init; } = [];

    public string[] LogFiles { get; init; }
}
