/*
 * Stops the agent's Windows service once and then stops this host, so the worker acts as a
 * one-shot command. ExecuteAsync hands the stopping token to StopService, which builds a service
 * manager for the agent name and awaits its StopAsync. Unlike the start path, a failure here sets
 * exit code 1 after logging, so the calling process can tell that the stop did not succeed.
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
public class ServiceStopWorker : BackgroundService
{
    private readonly ILogger<ServiceInstallWorker> logger;
    private readonly IBcopClientInfoProvider agentInfo;
    private readonly IHostApplicationLifetime hostApplicationLifetime;
    private readonly IWindowsServiceManagerFactory managerFactory;

    
    public ServiceStopWorker(
        ILogger<ServiceInstallWorker> logger, 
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
        
        await StopService(stoppingToken);
            
        hostApplicationLifetime.StopApplication();
    }


    /// <summary>
    /// Stop the Windows service via PowerShell.
    /// </summary>
    private async Task StopService(CancellationToken cancellationToken)
    {
        try
        {
            var manager = managerFactory.CreateWindowsServiceManager(agentInfo.Name);

            logger.LogInformation("Stopping {ServiceName}", agentInfo.Name);
            
            await manager.StopAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            // Same local-machine rewrite as the start error. ExitCode is set after the log, and
            // StopApplication in ExecuteAsync then ends the process with that code.
            logger.LogError("Unable to stop service {ServiceName} via Powershell: {ExceptionMessage}", agentInfo.Name, ex.Message.Replace("on computer '.'", "on this computer"));
            Environment.ExitCode = 1;
        }
    }
}
