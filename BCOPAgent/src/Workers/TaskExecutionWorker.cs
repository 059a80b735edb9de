/*
 * Runs every registered IWorkerTask in one cooperative loop for the life of the host. Tasks are
 * resolved and initialized once, and then the loop waits until the OData client reports it is
 * initialized. Each pass runs the tasks that had ongoing work, have another reason to run, or have
 * reached their deadline, then recomputes their deadlines. If no task has ongoing work, the loop
 * waits for the earliest deadline before the next pass. An uncaught failure, or the loop ending
 * without cancellation, sets exit code 1 and stops the application.
 */
using BriteNor.BCOP.Agent.Tasks;
using BriteNor.BCOP.Communication.Operations;
using BriteNor.BCOP.Communication.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BriteNor.BCOP.Agent.Workers
{
    public class TaskExecutionWorker : BackgroundService
    {
        private readonly ILogger<TaskExecutionWorker> logger;
        private readonly IHostApplicationLifetime hostApplicationLifetime;
        private readonly IServiceProvider serviceProvider;
        private readonly IODataOperationFactory operationFactory;

        private const int SEC = 1000;

        /// <summary>
        /// Delays are in milliseconds, so the readiness poll waits 10 × 1000 = 10000 ms between
        /// checks.
        /// </summary>
        private const int WAIT_FOR_INITIALIZATION_RETRY = 10 * SEC;

        public TaskExecutionWorker(ILogger<TaskExecutionWorker> logger, IHostApplicationLifetime hostApplicationLifetime, IServiceProvider serviceProvider, IODataOperationFactory operationFactory)
        {
            this.logger = logger;
            this.hostApplicationLifetime = hostApplicationLifetime;
            this.serviceProvider = serviceProvider;
            this.operationFactory = operationFactory;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                // ToList materializes the services once, so every pass, and every
                // HasAnotherReasonToRun call, sees the same task instances.
                var tasks = serviceProvider.GetServices<IWorkerTask>().ToList();
                foreach (var task in tasks)
                {
                    task.Initialize();
                }

                // Await initialization of the client
                var client = operationFactory.Client;
                while (!client.IsInitialized && !stoppingToken.IsCancellationRequested)
                {
                    // Task.Delay throws OperationCanceledException when the token fires, and the
                    // first catch below turns that into a quiet return.
                    await Task.Delay(WAIT_FOR_INITIALIZATION_RETRY, stoppingToken);
                }

                // Run once immediately, then regularly after deadlines
                while (!stoppingToken.IsCancellationRequested)
                {
                    foreach (var task in tasks)
                    {
                        // The token is checked before each task, so a shutdown never starts
                        // another task.
                        if (stoppingToken.IsCancellationRequested)
                        {
                            break;
                        }

                        if (task.HadOngoingWork || task.HasAnotherReasonToRun(tasks) || DateTimeOffset.UtcNow >= task.NextDeadline)
                        {
                            await task.ExecuteAsync(stoppingToken);

                            // A deadline is recalculated only after its task runs, so a skipped
                            // task keeps its old deadline.
                            task.CalculateNextDeadline();
                        }
                    }

                    if (stoppingToken.IsCancellationRequested)
                    {
                        break;
                    }

                    // While any task still has ongoing work, the next pass starts without waiting.
                    if (tasks.Any(task => task.HadOngoingWork))
                    {
                        logger.LogInformation("Re-run immediately (ongoing work)");
                    }
                    else
                    {
                        var deadLineDebugOutput = string.Empty;
                        tasks.ForEach(task => deadLineDebugOutput += $"\n      - {task.NextDeadline:yyyy'-'MM'-'dd' 'HH':'mm':'sszzz} [{task.Description}]");
                        logger.LogDebug("Deadlines: {DeadlineDebugOutput}", deadLineDebugOutput);

                        // MinBy returns null only when there are no tasks; in that case the pass
                        // ends without waiting.
                        var nextDueTask = tasks.MinBy(task => task.NextDeadline);
                        if (nextDueTask != null)
                        {
                            logger.LogInformation("Scheduling for next deadline at {DeadlineLocal:yyyy'-'MM'-'dd' 'HH':'mm':'sszzz} ({DeadlineUtc:yyyy'-'MM'-'dd' 'HH':'mm':'sszzz}) [{description}]", nextDueTask.NextDeadline.ToLocalTime(), nextDueTask.NextDeadline.ToUniversalTime(), nextDueTask.Description);

                            // The earliest deadline and the stopping token go to
                            // Delay.ForDeadline, and then the next pass re-checks every task.
                            await Delay.ForDeadline(nextDueTask.NextDeadline, stoppingToken);
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Expected when canceling
                return;
            }
            catch (Exception ex)
            {
                // The failure is logged and the shutdown is requested before rethrowing, so the
                // exit code is already 1 when the exception leaves the worker.
                logger.LogCritical(ex, "Uncaught fatal exception in TaskExecutionWorker: {Message}. This should cause an unclean exit. Stacktrace follows.", ex.Message);
                CrashService();
                throw;
            }

            // Reaching this point without cancellation means the loop ended on its own. That is
            // treated as a crash rather than a normal stop.
            if (!stoppingToken.IsCancellationRequested)
            {
                logger.LogError("Unexpected end of TaskExecutionWorker worker thread. This should never occur. Please report to BCOP Management administrator(s).");
                CrashService();
            }
        }

        private void CrashService()
        {
            // The exit code is set before StopApplication, so the process reports failure once the
            // host has shut down.
            Environment.ExitCode = 1;
            hostApplicationLifetime.StopApplication();
        }
    }
}
