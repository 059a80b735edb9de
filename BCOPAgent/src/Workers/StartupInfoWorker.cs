using BriteNor.BCOP.Common.InfoProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BriteNor.BCOP.Agent.Workers
{
    public class StartupInfoWorker : BackgroundService
    {
        private readonly ILogger<StartupInfoWorker> logger;
        private readonly IBcopClientInfoProvider agentInfo;

        public StartupInfoWorker(ILogger<StartupInfoWorker> logger, IBcopClientInfoProvider agentInfo)
        {
            this.logger = logger;
            this.agentInfo = agentInfo;
        }

        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                // If the host is already stopping, nothing is logged and the worker completes at
                // once.
                if (stoppingToken.IsCancellationRequested)
                {
                    return Task.CompletedTask;
                }

                // The quoted separators keep the hyphens literal, so the commit date prints as
                // year-month-day whatever the current culture.
                logger.LogInformation("Running {AgentName} v{AgentVersion} ({LastCommit:yyyy'-'MM'-'dd})", agentInfo.Name, agentInfo.Version, agentInfo.LastCommit);
                logger.LogInformation("{ProductName} - {CopyrightNotice}", agentInfo.Product, agentInfo.Copyright);
            }
            catch when (stoppingToken.IsCancellationRequested)
            {
                // Expected when canceling
            }
            catch
            {
                // A failure that is not due to cancellation sets exit code 1 before rethrowing, so
                // the process ends with a failure code.
                Environment.ExitCode = 1;
                throw;
            }

            return Task.CompletedTask;
        }
    }
}
