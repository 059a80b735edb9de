/*
 * Gathers long running queries through the injected collector and posts them, tagged with the
 * machine name, through an OData operation. Non-empty results are sent on every run. Empty results
 * are sent at most once per hour, so the server still hears from the agent. The collector's
 * checkpoint and LastSent move only after a successful post, and errors other than cancellation
 * are logged as warnings, not thrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BriteNor.BCOP.Common.InfoProviders;
using BriteNor.BCOP.Communication.Operations;
using BriteNor.BCOP.Models;
using BriteNor.BCOP.Services.EventLogCollectors;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BriteNor.BCOP.Agent.Tasks;
public class CollectLongRunningQueriesTask : WorkerBase, IWorkerTask
{
    private readonly ILogger<CollectLongRunningQueriesTask> Logger;
    private readonly IODataOperationFactory OperationFactory;
    private readonly IEnvironmentInfoProvider EnvironmentInfo;
    private readonly ILongRunningQueriesCollector Collector;

    /// <summary>
    /// Minimum gap, in minutes, between two sends of an empty collection; non-empty collections
    /// ignore it.
    /// </summary>
    private const int ONLY_SEND_NO_LRQ_MESSAGE_EVERY_X_MINUTES = 60;

    public CollectLongRunningQueriesTask(
        ILogger<CollectLongRunningQueriesTask> logger, 
        IODataOperationFactory operationFactory,
        IEnvironmentInfoProvider environmentInfo,
        ILongRunningQueriesCollector collector)
    {
        Logger = logger;
        OperationFactory = operationFactory;
        EnvironmentInfo = environmentInfo;
        Collector = collector;

        // MinValue makes the first empty collection go out, because the minutes elapsed since it
        // are far above 60.
        LastSent = DateTimeOffset.MinValue;
    }

    public override uint Interval { get { return 5 * MIN; } }
    public string Description => "Long Running Queries Check";
    public bool HadOngoingWork => false;

    public DateTimeOffset LastSent { get; private set; }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        await CollectLongRunningQueries(cancellationToken);
        
    }

    private async Task CollectLongRunningQueries(CancellationToken cancellationToken)
    {
        try
        {
            Logger.LogDebug("Collect long running queries from event log");
            LongRunningQueryCollection collection = await Collector.Collect(cancellationToken);

            // A cancellation during collection ends the run before anything is sent or the
            // checkpoint is moved.
            if (cancellationToken.IsCancellationRequested)
            {
                Logger.LogDebug("Collection aborted");
                return;
            }

            Logger.LogDebug("Finished collecting");

            if (collection.Queries.Count == 0)
            {
                // if empty don't send it every time, only one time per hour
                // to keep track of all agents alive
                int minutesAgo = (int)Math.Round((DateTimeOffset.Now - LastSent).TotalMinutes);
                // The elapsed minutes are rounded, so 59.4 minutes gives 59 and the send is
                // skipped, while 59.6 gives 60 and the empty collection is sent.
                if (minutesAgo < ONLY_SEND_NO_LRQ_MESSAGE_EVERY_X_MINUTES)
                {
                    Logger.LogDebug(
                        "Empty long running queries collection not sent as last communication was {MinutesAgo} minutes ago. Sending empty collections at most once every {MaxFrequency} minutes", 
                        minutesAgo, ONLY_SEND_NO_LRQ_MESSAGE_EVERY_X_MINUTES);
                    return;
                }
            }

            RegisterLongRunningQueries.Request request = new RegisterLongRunningQueries.Request()
            {
                MachineName = EnvironmentInfo.MachineName,
                LongRunningQueryInfo = collection,
            };

            await OperationFactory.Create<RegisterLongRunningQueries>().PostAsync(request, cancellationToken);
            // Runs only after PostAsync returns. If the post throws, the catch blocks skip this
            // line and the LastSent update, so the collector's last-checked value and the hourly
            // timer for empty sends stay where they were.
            Collector.SetLastChecked(collection.LastChecked);
            LastSent = DateTimeOffset.Now;
            Logger.LogDebug("Sent long running queries collection ({QueryCount} queries)", collection.Queries.Count);
        }
        catch when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // The exception is logged and not rethrown, so a failed run does not escape
            // ExecuteAsync. The earlier filter already drops exceptions raised once cancellation
            // was requested.
            Logger.LogWarning(ex, "Error in CollectLongRunningQueriesTask: {Message}", ex.Message);
        }
    }
}
