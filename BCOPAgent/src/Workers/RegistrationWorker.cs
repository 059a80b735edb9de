/*
 * Keeps the agent known to the central server for the life of the host. After a short start delay
 * it initialises the company id on the client and registers the machine with its plugin, feature
 * and environment details. It then reports back on any agent update job whose results wait on an
 * IPC pipe, and posts a keep-alive about once a minute until the host stops. Callbacks on the host
 * lifetime send stopping and stopped notices, each with a short timeout. A start-up or loop
 * failure not caused by cancellation sets exit code 1 and stops the host, so a service manager can
 * restart the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BriteNor.BCOP.Communication;
using BriteNor.BCOP.Communication.Operations;
using BriteNor.BCOP.Common.InfoProviders;
using BriteNor.BCOP.Models;
using BriteNor.BCOP.Models.ExtensionMethods;
using BriteNor.BCOP.Services.EventLogCollectors;
using BriteNor.BCOP.Services.Jobs;
using BriteNor.BCOP.Services.Plugins;
using BriteNor.BCOP.Update;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BriteNor.BCOP.Agent.Workers;

/// <summary>
/// Hosted as a BackgroundService, so ExecuteAsync runs once when the host starts, and stoppingToken
/// is cancelled when the host begins shutting down.
/// </summary>
public class RegistrationWorker : BackgroundService
{
    private readonly ILogger<RegistrationWorker> logger;
    private readonly IBcopClientInfoProvider agentInfo;
    private readonly IHostApplicationLifetime hostApplicationLifetime;
    private readonly IODataOperationFactory operationFactory;
    private readonly IEnvironmentInfoProvider environmentInfo;
    private readonly ILongRunningQueriesCollector longRunningQueriesCollector;
    private readonly IPluginLoader pluginLoader;
    private readonly IJobExecutorFactory jobExecutorFactory;

    private readonly Random random;
    /// <summary>
    /// Milliseconds per second; every delay and timeout below is in milliseconds, e.g.
    /// TIMEOUT_REPORT_STOPPING = 5 * 1000 = 5000 ms and TIMEOUT_REPORT_STOPPED = 1000 / 2 = 500 ms.
    /// These two bound how long the shutdown callbacks block on .Wait().
    /// </summary>
    private const int SEC = 1000;
    private const int TIMEOUT_REPORT_STOPPING = 5 * SEC;
    private const int TIMEOUT_REPORT_STOPPED = SEC / 2;
    
    
    public RegistrationWorker(
        ILogger<RegistrationWorker> logger,
        IBcopClientInfoProvider agentInfo,
        IHostApplicationLifetime hostApplicationLifetime,
        IODataOperationFactory operationFactory,
        IEnvironmentInfoProvider environmentInfo,
        ILongRunningQueriesCollector longRunningQueriesCollector,
        IPluginLoader pluginLoader,
        IJobExecutorFactory jobExecutorFactory)
    {
        this.logger = logger;
        this.agentInfo = agentInfo;
        this.hostApplicationLifetime = hostApplicationLifetime;
        this.operationFactory = operationFactory;
        this.environmentInfo = environmentInfo;
        this.longRunningQueriesCollector = longRunningQueriesCollector;
        this.pluginLoader = pluginLoader;
        this.jobExecutorFactory = jobExecutorFactory;
        
        this.random = new Random();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Returns at once if the host is already stopping, before any server contact or callback
        // registration.
        if (stoppingToken.IsCancellationRequested)
        {
            return;
        }
        
        try
        {
            // delay starting the thread delay by 100 ms, so we can do some configuration
            await Task.Delay(100, stoppingToken);

            // Must finish before the stop callbacks are registered and before registration; if it
            // throws, control goes straight to the general catch, so no stopping or stopped notice
            // is sent.
            await InitCompanyId(stoppingToken);
            
            // InitCompanyId swallows errors raised during cancellation, so the token is checked
            // again here instead of relying on an exception.
            if (stoppingToken.IsCancellationRequested)
            {
                return; // ==> end of thread work!
            }

            // Registered before RegisterAgent, so even when registration fails and CrashService
            // stops the host, the stopping and stopped notices are still attempted. These
            // callbacks run on the host's shutdown path and block it until the post finishes or
            // its timeout elapses.
            hostApplicationLifetime.ApplicationStopping.Register(() =>
            {
                ReportAgentStopping();
            });

            hostApplicationLifetime.ApplicationStopped.Register(() =>
            {
                ReportAgentStopped();
            });
                
            // Initial registration with BCOP Server
            await RegisterAgent(stoppingToken);
                
            if (stoppingToken.IsCancellationRequested)
            {
                return; // ==> end of thread work!
            }

            // check if worker was started after an agent update, in which case we report back
            await ReportBackOnUpdateJob(stoppingToken);

            // then wait another 30 seconds before sending the first keep alive (after all, we just registered)
            await Task.Delay(30 * SEC, stoppingToken);
            
            // The loop only ends through cancellation: KeepAlive logs and swallows its own
            // failures, and a cancelled delay throws TaskCanceledException, which the first catch
            // absorbs.
            while (!stoppingToken.IsCancellationRequested)
            {
                // and we send keep alive whatever happens 
                await KeepAlive(stoppingToken);
                    
                // and wait until the next heartbeat with at least 1 min±2 sec
                await Communication.Tasks.Delay.Random(60 * SEC, 2 * SEC, stoppingToken);
            }
        }
        catch(TaskCanceledException) when(stoppingToken.IsCancellationRequested)
        {
            // ignore is normal behavior
        }
        catch (Exception ex)
        {
            // Any other exception, e.g. RegisterAgent failing, ends the worker: exit code 1 is
            // set, the host is stopped, and the exception is rethrown to the BackgroundService.
            logger.LogCritical(ex, "Uncaught fatal exception in the RegistrationWorker worker thread. Stopping application to allow for full service restart if setup.");
            CrashService();
            throw;
        }
        
        // if we ever get here, then something went wrong and we did not just stop the thread because a new heartbeat has been started 
        if (!stoppingToken.IsCancellationRequested)
        {
            // Guard for leaving the try block without a stop request; each exit above currently
            // requires cancellation, so any other exit is treated as a crash.
            logger.LogError("Unexpected end of RegistrationWorker worker thread. This should never occur. Please report to BCOP Management administrator(s).");
            CrashService();
        }
    }

    /// <summary>
    /// Setting Environment.ExitCode before StopApplication makes the process end with code 1 once
    /// the host finishes shutting down, rather than 0.
    /// </summary>
    private void CrashService()
    {
        Environment.ExitCode = 1; // reports back to Windows that we crashed
        hostApplicationLifetime.StopApplication();
    }

    private async Task InitCompanyId(CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        try
        {
            // A failure during cancellation is swallowed so ExecuteAsync can see the token and
            // return quietly; any other failure is logged as critical and rethrown to
            // ExecuteAsync's crash handling.
            await operationFactory.Client.InitCompanyId(cancellationToken);
        }
        catch when(cancellationToken.IsCancellationRequested)
        {
            // Ignore if we are cancelling
        }            
        catch (Exception ex)
        {
            logger.LogCritical(ex, "Unable to intialize CompanyId");
            throw;
        }
    }

    
    /// <summary>
    /// Register with the BCOP Server.
    /// </summary>
    private async Task RegisterAgent(CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        try
        {
            // capture info about plugins
            var enabledPlugins = pluginLoader.LoadedPlugins;
            var obsoletePlugins = pluginLoader.ObsoletePlugins;
            var missingPlugins = pluginLoader.MissingPlugins;
            
            var registerAgentCommand = operationFactory.Create<RegisterAgent>();

            // Features is the supported job list joined with commas, e.g. jobs Update and Backup
            // give "Update,Backup"; an empty list gives an empty string.
            var registration = new RegisterAgent.Request
            {
                MachineName = environmentInfo.MachineName,
                
                AgentVersion = agentInfo.Version,
                AdditionalInfo = new RegisterAgent.Request.AdditionalDetails
                {
                    Features = string.Join(',', jobExecutorFactory.SupportedJobs),
                    
                    AgentBuildLastModificationDate = agentInfo.LastCommit,
                    LastBoot = environmentInfo.LastBoot,
                    Timezone = environmentInfo.Timezone,
                    OperatingSystem = environmentInfo.OSDescription,
                    
                    EnabledPlugins = enabledPlugins,
                    ObsoletePlugins = obsoletePlugins,
                    MissingPlugins = missingPlugins
                }
            };

            // Log request timeout if the operation factory is HttpClient
            if (operationFactory.Client is HttpClient httpClient)
            {
                // Only runs when the factory's client object is itself an HttpClient; otherwise
                // nothing is logged.
                logger.LogInformation(
                    "HTTP client timeout: {Timeout}",
                    httpClient.Timeout.ToFormattedDuration(false)
                );
            }

            // The response body is read from .Value. AgentState and ServerInfo may be absent and
            // are handled with ?. below. When the server returns a last-checked time for long
            // running queries, the collector starts from it; when that time is null the collector
            // is left as it is.
            var registerResponse = (await registerAgentCommand.PostAsync(registration, cancellationToken)).Value;
            
            // message from the server's response
            if (registerResponse.AgentState?.LastCheckedLongRunningQueries is DateTimeOffset lastCheckedLongRunningQueries)
            {
                longRunningQueriesCollector.InitCollection(lastCheckedLongRunningQueries); // update the last reported queries to this date, so we don't have to report on old long running queries al the time...
            }
            
            logger.LogInformation("Registered with {ServerIdentification}  @  {ServerHostname}",
                registerResponse.ServerInfo?.ToString() ?? "Unknown server",
                operationFactory.Client.ActiveServerHostname
            );
        }
        catch when(cancellationToken.IsCancellationRequested)
        {
            // Ignore if we are cancelling
        }            
        catch (Exception ex)
        {
            // Rethrown so ExecuteAsync stops the host with exit code 1; the stop callbacks already
            // registered still report stopping and stopped.
            logger.LogCritical(ex, "Unable to register with BCOP Server");
            throw;
        }
    }
    
    // this method gathers info from the agent itself regarding the update job it recently performed
    // and reports its results back to the server, marking the job as completed
    private async Task<bool> ReportBackOnUpdateJob(CancellationToken cancellationToken)
    {
        // Returns true once update results were read, whether or not the report to the server then
        // succeeded. Returns false when cancelled, when nothing arrived, or when reading failed.
        if (cancellationToken.IsCancellationRequested)
        {
            return false;
        }
        
        // collect results from an agent update operation in IPC
        ReportDTO? updateJobResult;
        try
        {
            // Waits up to one second (SEC ms) on the update report pipe; a TimeoutException means
            // nothing was delivered in time and is logged as no update job.
            updateJobResult = UpdateIPC.ReadDto<ReportDTO>(JobAPI.UPDATE_REPORT_PIPE_NAME, SEC /* we should have some results immediately */);
        }
        catch (TimeoutException)
        {
            logger.LogInformation("No update job to report back on");
            return false;
        }
        catch (Exception ex)
        {
            // Any other read error is logged as a warning and does not stop the worker;
            // ExecuteAsync carries on to the keep-alive loop.
            logger.LogWarning(ex, "Exception while checking for update job results: {Message}", ex.Message);
            return false;
        }

        try
        {
            List<string> jobExecutionSummaryLines = new(updateJobResult.TaskResults.Length + 2);
            var logEntries = new LogEntries();

            logger.LogInformation("Results for update job {JobIdentifier}:", updateJobResult.JobReferenceNo);
            // One failing task marks the whole job as an error: it selects the error summary text,
            // the Warning level of the final log entry and the Error result type sent to the
            // server.
            bool resultIsError = updateJobResult.TaskResults.Any(result => result.ResultIsError);

            var agentBuild = $"{agentInfo.Name} v{agentInfo.Version}";
            string jobResultSummaryMessage;
            if (resultIsError)
            {
                jobResultSummaryMessage = $"Errors in agent update job {updateJobResult.JobReferenceNo}.";
            }
            else
            {
                jobResultSummaryMessage = $"Agent update job {updateJobResult.JobReferenceNo} completed successfully.";
            }
            
            // Each task result is written three ways: to the local log, as a line of the summary
            // message, and as a log entry for the server. In the summary line the "[package]
            // description" part is left-aligned and padded to 30 characters. For example, "[pkg1]
            // Copy files" (17 chars) gets 13 trailing spaces before the colon, and longer text is
            // not cut. A result without a timestamp gets the current time in its log entry.
            foreach (var result in updateJobResult.TaskResults)
            {
                // .NET log
                logger.LogInformation("[{Timestamp}] [{TaskIdentifier}] {TaskDescription}: {ResultMessage}", 
                    result.Timestamp, 
                    result.TaskPackageIdentifier, 
                    result.TaskDescription, 
                    result.ResultMessage
                );

                // and for summary in BCOP
                jobExecutionSummaryLines.Add($"[{result.Timestamp:yyyy-MM-dd HH:mm:ss.fff K}] {("[" + result.TaskPackageIdentifier + "] " + result.TaskDescription),-30}: {result.ResultMessage}");
                
                // add to log entries
                logEntries.Add(new LogEntry(
                    result.ResultIsError ? LogLevel.Error : LogLevel.Information,
                    result.TaskDescription + ": " + result.ResultMessage,
                    result.TaskPackageIdentifier) 
                {
                    Timestamp = result.Timestamp ?? DateTimeOffset.Now
                });
            }
            
            // summary message of the operation reported back to the server
            logEntries.Add(new LogEntry(
                resultIsError ? LogLevel.Warning : LogLevel.Information,
                $"JobResults - Update-{updateJobResult.JobReferenceNo}: {jobResultSummaryMessage} [ {agentBuild} ]",
                null)
            );
            
            // now read the log files to attach them to the results
            FileTransfers updateLogs;
            try
            {
                // Null LogFiles becomes an empty list; if reading throws, the report still goes
                // out with FileTransfers.Empty instead of failing.
                updateLogs = await FileTransfers.FromFilesAsync(updateJobResult.LogFiles ?? [], cancellationToken);
            }
            catch(Exception ex)
            {
                logger.LogWarning(ex, "Unable to read log files from update job {JobIdentifier}: {Message}", updateJobResult.JobReferenceNo, ex.Message);
                updateLogs = FileTransfers.Empty;
            }
            
            // Mark the job as complete
            var reportBackOperation = operationFactory.Create<MarkJobCompleted>();
            // Message layout: the summary sentence, a blank line, one line per task, a blank line,
            // then "- " followed by the agent name and version.
            var completeRequest = new MarkJobCompleted.Request
            {
                JobId = updateJobResult.AgentTaskId,
    
                JobInformation = new JobResult()
                {
                    Phase = JobExecutionPhase.Completing,
                    
                    StartDate = updateJobResult.InitiatedTimestamp,
                    FinishDate = DateTimeOffset.Now,
                    
                    ResultType = resultIsError ? JobResultType.Error : JobResultType.Success,
                    Message = jobResultSummaryMessage + "\n\n" 
                              + string.Join('\n', jobExecutionSummaryLines)
                              + "\n\n- " + agentBuild,
        
                    LogEntries = logEntries,
                    Attachments = updateLogs
                }
            };

            // The post goes through the client's retry helper, with a description used in its
            // messages; if it still throws, the outer catch logs a warning and the method returns
            // true.
            await operationFactory.Client.ExecuteOperationWithRetries(async () =>
            {
                await reportBackOperation.PostAsync(completeRequest, cancellationToken);

            }, $"report agent task {completeRequest.JobId} (job Update-{updateJobResult.JobReferenceNo}) as Completed", cancellationToken);
        }
        catch(Exception ex)
        {
            logger.LogWarning(ex, "Exception while reporting back on update job results: {Message}", ex.Message);
        }

        return true;
    }
    
    /// <summary>
    /// Report that the agent is shutting down.
    /// </summary>
    void ReportAgentStopping()
    {
        ReportAgentStateChange(
            () =>
            {
                var reportShutdownOperation = operationFactory.Create<ReportAgentStopping>();
                var request = new ReportAgentStopping.Request
                {
                    MachineName = environmentInfo.MachineName,
                    AdditionalInfo = new ReportAgentStopping.Request.AdditionalDetails
                    {
                    },
                };

                // The async post is waited on synchronously because this runs inside an
                // ApplicationStopping Action. The token cancels it after 5000 ms, so shutdown is
                // held no longer than that.
                reportShutdownOperation.PostAsync(request, new CancellationTokenSource(TIMEOUT_REPORT_STOPPING).Token).Wait();
            },
            "shutting down"
        );
    }

    void ReportAgentStopped()
    {
        ReportAgentStateChange(
            () =>
            {
                var reportShutdownOperation = operationFactory.Create<ReportAgentStopped>();
                var request = new ReportAgentStopped.Request
                {
                    MachineName = environmentInfo.MachineName,
                    AdditionalInfo = new ReportAgentStopped.Request.AdditionalDetails
                    {
                    },
                };

                // Same pattern with a 500 ms limit, run from the ApplicationStopped callback.
                reportShutdownOperation.PostAsync(request, new CancellationTokenSource(TIMEOUT_REPORT_STOPPED).Token).Wait();
            },
            "shut down"
        );
    }

    /// <summary>
    /// Runs the blocking server call and logs success. Any failure, including the
    /// AggregateException that .Wait() throws for a cancelled or failed post, is only logged as a
    /// warning, so shutdown continues. CallerMemberName sets callerName to the calling method's
    /// name, e.g. ReportAgentStopping.
    /// </summary>
    void ReportAgentStateChange(Action serverCommunicationAction, string stateTransitionDescription, [System.Runtime.CompilerServices.CallerMemberName] string callerName = nameof(ReportAgentStateChange))
    {
        try
        {
            serverCommunicationAction();
            
            logger.LogInformation("Reported to server: BCOP Management Agent {StateTransition}.", stateTransitionDescription);
        }
        catch (Exception e)
        {
            // e.g. when server already unavailable, e.g. when shutdown procedure sent by kubernetes or the BCOP Service Management app
            logger.LogWarning("Exception in {CallerMethod} while reporting BCOP Management Agent {StateTransition} to server: {Message}", callerName, stateTransitionDescription, e.Message);
        }
    }


    /// <summary>
    /// Send keepalive to the BCOP Server.
    /// </summary>
    private async Task KeepAlive(CancellationToken cancellationToken)
    {
        // Failures other than cancellation are logged as warnings and swallowed, so one missed
        // heartbeat never ends the loop in ExecuteAsync; the next attempt follows after the usual
        // delay.
        try
        {
            var sendKeepAliveCommand = operationFactory.Create<KeepAlive>();

            await sendKeepAliveCommand.PostAsync(new KeepAlive.Request
            {
                MachineName = environmentInfo.MachineName,
            }, cancellationToken);
                
            logger.LogDebug("KeepAlive sent");
        }
        catch when(cancellationToken.IsCancellationRequested)
        {
            // Ignore if we are cancelling
        }            
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Unable to sent KeepAlive to BCOP Server");
        }
    }
}
