/*
 * Returns a fixed message without doing any work of its own. Execute awaits an already completed
 * task, so it returns synchronously.
 */
using BriteNor.BCOP.Models;

namespace BriteNor.BCOP.Services.Jobs;

[JobApiVersion("7.0")]
public class TriggerRescanExecutor : IJobExecutor
{
    private readonly AgentJob job;

    public TriggerRescanExecutor(IActiveAgentJob activeJob)
    {
        job = activeJob.Job;
    }

    public async Task<string> Execute(IEnumerable<string> jobFiles, Action<string> progressUpdateCallback, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        return "Rescan triggered";
    }
}
