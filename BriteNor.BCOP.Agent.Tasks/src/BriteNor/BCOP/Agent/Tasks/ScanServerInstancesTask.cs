/*
 * Scans the local Business Central server instances on a ten-minute interval and posts the result,
 * with the machine name, through a register operation. ExecuteAsync stores whether any instance
 * looks mid-restart in HadOngoingWork. HasAnotherReasonToRun reports the job task's HadOngoingWork
 * rather than this task's own.
 */
using BriteNor.BCOP.Common.InfoProviders;
using BriteNor.BCOP.Communication.Operations;
using BriteNor.BCOP.Services.Scanners;

using Microsoft.Extensions.Logging;

namespace BriteNor.BCOP.Agent.Tasks;

public class ScanServerInstancesTask : WorkerBase, IWorkerTask
{
    private readonly ILogger<ScanServerInstancesTask> _logger;
    private readonly IODataOperationFactory _operationFactory;
    private readonly IEnvironmentInfoProvider _environmentInfo;
    private readonly IServerInstanceScanner _serverInstanceScanner;

    public ScanServerInstancesTask(
        ILogger<ScanServerInstancesTask> logger,
        IODataOperationFactory operationFactory,
        IEnvironmentInfoProvider environmentInfo,
        IServerInstanceScanner serverInstanceScanner)
    {
        _logger = logger;
        _operationFactory = operationFactory;
        _environmentInfo = environmentInfo;
        _serverInstanceScanner = serverInstanceScanner;
    }

    public override uint Interval => 10 * MIN;
    public string Description => "Server Instance Scan";

    public bool HadOngoingWork { get; private set; }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // This overwrites the flag on every run, so a failed or cancelled scan resets it to false.
        HadOngoingWork = await ScanServerInstances(cancellationToken);
    }

    public bool HasAnotherReasonToRun(IEnumerable<IWorkerTask> allTasks)
    {
        // The type match is exact, so a subclass of RetrieveAndExecuteJobsTask would not count.
        // Without such a task the result is false.
        var retrieveJobsTask = allTasks.FirstOrDefault(task => task.GetType() == typeof(RetrieveAndExecuteJobsTask));
        if (retrieveJobsTask is null)
        {
            return false;
        }

        return retrieveJobsTask.HadOngoingWork;
    }

    private async Task<bool> ScanServerInstances(CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogDebug("Start scanning Business Central server instances");

            var serverInstanceScan = await _serverInstanceScanner.RunServiceInstanceScan(cancellationToken);
            // When cancellation arrives after the scan, the task returns false without posting the
            // result.
            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            _logger.LogDebug("Finished scanning Business Central server instances");

            var registerRequest = new RegisterServerInstances.Request { MachineName = _environmentInfo.MachineName, ServerInstanceInfo = serverInstanceScan };
            await _operationFactory.Create<RegisterServerInstances>().PostAsync(registerRequest, cancellationToken);

            _logger.LogDebug("Sent Business Central server instances overview");

            // An instance counts as restarting if its status ends in "Pending", ignoring case (for
            // example "StartPending"), or if it is running now while its scan context reports it
            // as not running.
            bool instanceHasOngoingRestart = serverInstanceScan.ServerInstances.Any(
                instance => instance.ServiceStatus.EndsWith("Pending", StringComparison.InvariantCultureIgnoreCase)
                || instance.IsRunning && instance.ScanContext.ServerInstanceReportedAsNotRunning);
            return instanceHasOngoingRestart;
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // When cancellation was requested, the exception is not caught here and goes to the
            // caller. Any other exception is logged, and the method returns false.
            _logger.LogWarning(ex, "Error in ScanServerInstancesTask: {Message}", ex.Message);
        }

        return false;
    }
}
