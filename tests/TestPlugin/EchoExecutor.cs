using BriteNor.BCOP.Models;
using BriteNor.BCOP.Services.Jobs;

namespace Sample;

/// <summary>
/// Job type "Sample.Echo": asks the server, through the agent's plugin data requestor, to answer
/// the job's text, and returns the answer.
/// </summary>
[JobApiVersion("7.0")]
public class EchoExecutor(IActiveAgentJob activeJob, IPluginDataRequestor dataRequestor) : IJobExecutor
{
    public async Task<string> Execute(IEnumerable<string> jobFiles, Action<string> progressUpdateCallback, CancellationToken cancellationToken)
    {
        var answer = await dataRequestor.RequestPluginDataAsync<EchoRequest, EchoResponse>(
            new EchoRequest { Text = activeJob.Job.Instructions ?? "" }, cancellationToken);
        return $"Server answered: {answer.Text}";
    }
}

public class EchoRequest
{
    public string Text { get; set; } = "";
}

public class EchoResponse
{
    public string Text { get; set; } = "";
}
