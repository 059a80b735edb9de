/*
 * Installs the agent executable as an automatic-start Windows service and then stops the host, so
 * this worker acts as a one-shot command rather than a long-running task. ExecuteAsync calls
 * InstallService once and stops the application in every case: after success, after failure, or
 * with no install when the host was already stopping. InstallService builds a service manager for
 * the agent name, logs the agent details and passes the assembly location, display name, startup
 * type and description to Install. Failures are logged as errors; nothing here sets a non-zero
 * exit code.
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
public class ServiceInstallWorker : BackgroundService
{
    private readonly ILogger<ServiceInstallWorker> logger;
    private readonly IBcopClientInfoProvider agentInfo;
    private readonly IHostApplicationLifetime hostApplicationLifetime;
    private readonly IWindowsServiceManagerFactory managerFactory;

    
    public ServiceInstallWorker(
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
        
        await InstallService();
            
        hostApplicationLifetime.StopApplication();
    }


    /// <summary>
    /// Install the Windows service via PowerShell.
    /// </summary>
    private async Task InstallService()
    {
        try
        {
            var manager = managerFactory.CreateWindowsServiceManager(agentInfo.Name);

            logger.LogInformation("Installing {AgentName} v{AgentVersion} ({ProductName} - {CopyrightNotice})", 
                agentInfo.Name, 
                agentInfo.Version, 
                agentInfo.Product, 
                agentInfo.Copyright
            );
            
            // The display name is the product name plus " Agent". A false result throws nothing
            // and gets no success message, so nothing is logged for it.
            var installed = await manager.Install(
                agentInfo.AssemblyLocation, 
                agentInfo.Product + " Agent",
                WindowsServiceManager.StartupType.Automatic,
                "Agent service that monitors and manages Business Central On-Premise installations.");

            if (installed)
            {
                logger.LogInformation("Service successfully installed.");
            }
        }
        catch (Exception ex)
        {
            logger.LogError("Unable to install service {ServiceName} via Powershell: {ExceptionMessage}", agentInfo.Name, ex.Message);
        }
    }
}
