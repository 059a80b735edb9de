/*
 * Starts the installed agent's Windows service once and then stops this host, making the worker a
 * one-shot command. ExecuteAsync passes the stopping token to StartService, which builds a service
 * manager for the agent name and awaits its StartAsync. Afterwards the host is told to stop,
 * whether the start succeeded or failed. Failures are only logged as errors and leave the exit
 * code unchanged.
 */
#pragma warning disable CA1416 // Validate platform compatibility

using System;
using System.Runtime.Versioning;
using System.Threading;
using BriteNor.BCOP.Common.InfoProviders;
using BriteNor.BCOP.Services.WindowsServices;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BriteNor.BCOP.Agent.Workers;

[SupportedOSPlatform("windows")]
public class ServiceStartWorker : BackgroundService
{
    private readonly ILogger<ServiceStartWorker> logger;
    private readonly IBcopClientInfoProvider agentInfo;
    private readonly IHostApplicationLifetime hostApplicationLifetime;
    private readonly IWindowsServiceManagerFactory managerFactory;

    
    public ServiceStartWorker(
        ILogger<ServiceStartWorker> logger, 
        IBcopClientInfoProvider agentInfo,
        IHostApplicationLifetime hostApplicationLifetime,
        IWindowsServiceManagerFactory managerFactory)
    {
        this.logger = logger;
        this.agentInfo = agentInfo;
        this.hostApplicationLifetime = hostApplicationLifetime;
        this.managerFactory = managerFactory;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (stoppingToken.IsCancellationRequested)
        {
            hostApplicationLifetime.StopApplication();
            return;
        }
        
        await StartService(stoppingToken);
            
        hostApplicationLifetime.StopApplication();
    }


    /// <summary>
    /// Start the Windows service via PowerShell.
    /// </summary>
    private async Task StartService(CancellationToken cancellationToken)
    {
        try
        {
            var manager = managerFactory.CreateWindowsServiceManager(agentInfo.Name);

            logger.LogInformation("Starting {ServiceName}", agentInfo.Name);
                        
            await manager.StartAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            // The service error text names the local machine as '.', so it is rewritten, e.g. "...
            // on computer '.'" becomes "... on this computer"; messages without that text are
            // logged unchanged.
            logger.LogError("Unable to start service {ServiceName} via Powershell: {ExceptionMessage}", agentInfo.Name, ex.Message.Replace("on computer '.'", "on this computer"));
        }
    }
}
