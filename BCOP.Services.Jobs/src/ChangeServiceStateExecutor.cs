/*
 * Carries out a Windows service action, start, stop or restart, on the service behind the job's
 * server instance. The constructor reads the job, its instructions and an instance-admin
 * facilitator from the active job. Execute uses the facilitator to confirm the instance exists and
 * get its service name, then wraps that service in a manager and reads the service status once. It
 * picks the instruction whose Machine and Instance match the job's. Based on that action and the
 * status, it either calls a private helper that awaits the manager or returns a refusal message.
 */
using BriteNor.BCOP.Models;
using BriteNor.BCOP.Services.WindowsServices;
using Microsoft.Extensions.Logging;
using System.ComponentModel.DataAnnotations;
using System.ServiceProcess;

namespace BriteNor.BCOP.Services.Jobs;

[JobApiVersion("7.0")]
public class ChangeServiceStateExecutor : IJobExecutor
{
    #region Instructions
    /// <summary>
    /// Can hold actions for many machine and instance pairs, but Execute acts on just one of them,
    /// the pair that matches the job.
    /// </summary>
    public record ChangeInstructions : JobInstructionsBase
    {
        public List<ServiceChangeInstructions> Actions { get; init; } = new();
    }

    public class ServiceChangeInstructions
    {
        public string? Machine { get; init; }
        public string? Instance { get; init; }

        /// <summary>
        /// Nullable, so an instruction without an action falls through to the default branch in
        /// Execute, which throws NotImplementedException.
        /// </summary>
        public ServiceAction? Action { get; init; }
    }

    public enum ServiceAction
    {
        Start,
        Stop,
        Restart
    }
    #endregion

    #region Private Fields
    private readonly ILogger<ChangeServiceStateExecutor> logger;
    private readonly IWindowsServiceManagerFactory windowsServiceManagerFactory;

    private readonly AgentJob job;
    private readonly ChangeInstructions instructions;

    private readonly IInstanceAdminJobFacilitator instanceAdmin;
    #endregion

    #region Constructors
    public ChangeServiceStateExecutor(
        IActiveAgentJob activeJob,
        ILogger<ChangeServiceStateExecutor> logger,
        IInstanceAdminJobFacilitatorFactory facilitatorFactory,
        IWindowsServiceManagerFactory windowsServiceManagerFactory)
    {
        this.logger = logger;
        this.windowsServiceManagerFactory = windowsServiceManagerFactory;

        job = activeJob.Job;
        instructions = activeJob.GetInstructions<ChangeInstructions>();

        // The facilitator is bound to this active job and is used only inside Execute.
        instanceAdmin = facilitatorFactory.CreateFacilitator(activeJob);
    }
    #endregion

    #region IJobExecutor
    public async Task<string> Execute(IEnumerable<string> jobFiles, Action<string> progressUpdateCallback, CancellationToken cancellationToken)
    {
        // Runs before the service name is read, so a missing instance fails here rather than when
        // the manager is created. The name is marked non-null with the ! operator.
        instanceAdmin.EnsureServerInstanceExists();

        var service = windowsServiceManagerFactory.CreateWindowsServiceManager(instanceAdmin.GetServerInstance(nameof(Execute)).ServiceName!);
        // The status is read once and is not checked again before the action runs.
        var status = service.GetServiceStatus();

        // Uses ordinal, case-sensitive string equality. First throws InvalidOperationException
        // when no entry matches, and takes the earliest entry when several do.
        var serviceInstructions = instructions.Actions.First(instruction => instruction.Machine == job.Machine && instruction.Instance == job.Instance);
        switch (serviceInstructions.Action)
        {
            case ServiceAction.Start:
                // A refusal returns a message instead of throwing, so the job still finishes with
                // text explaining why nothing happened.
                switch (status)
                {
                    case ServiceControllerStatus.Stopped:
                    // StopPending counts as startable, so a service that is still stopping is sent
                    // a start.
                    case ServiceControllerStatus.StopPending:
                        progressUpdateCallback($"Starting service {service.ServiceName} at {DateTimeOffset.Now:HH:mm:ss zzz (yyyy-MM-dd)}.");
                        return await TryStartService(service, cancellationToken);
                    default:
                        return $"Service {service.ServiceName} can not be started as it is currently in status {status}.";
                }
            case ServiceAction.Stop:
                switch (status)
                {
                    case ServiceControllerStatus.Running:
                    // StartPending counts as stoppable as well as Running.
                    case ServiceControllerStatus.StartPending:
                        progressUpdateCallback($"Stopping service {service.ServiceName} at {DateTimeOffset.Now:HH:mm:ss zzz (yyyy-MM-dd)}.");
                        return await TryStopService(service, cancellationToken);
                    default:
                        return $"Service {service.ServiceName} can not be stopped as it is currently in status {status}.";
                }
            case ServiceAction.Restart:
                // Restart uses the same accepted statuses as Stop, so a stopped service is refused
                // rather than started.
                switch (status)
                {
                    case ServiceControllerStatus.Running:
                    case ServiceControllerStatus.StartPending:
                        progressUpdateCallback($"Restarting service {service.ServiceName} at {DateTimeOffset.Now:HH:mm:ss zzz (yyyy-MM-dd)}.");
                        return await TryRestartService(service, cancellationToken);
                    default:
                        return $"Service {service.ServiceName} can not be restarted as it is currently in status {status}.";
                }
            default:
                throw new NotImplementedException($"Unknown {nameof(ServiceAction)}: {serviceInstructions.Action}");
        }
    }
    #endregion

    #region Private Methods
    private async Task<string> TryStartService(IWindowsServiceManager service, CancellationToken cancellationToken)
    {
        await service.StartAsync(cancellationToken, 600, 30);
        logger.LogInformation("Service {ServiceName} started.", service.ServiceName);
        return $"Service {service.ServiceName} started at {DateTimeOffset.Now:HH:mm:ss zzz (yyyy-MM-dd)}.";
    }

    private async Task<string> TryStopService(IWindowsServiceManager service, CancellationToken cancellationToken)
    {
        await service.StopAsync(cancellationToken, 90, 30);
        logger.LogInformation("Service {ServiceName} stopped.", service.ServiceName);
        return $"Service {service.ServiceName} stopped at {DateTimeOffset.Now:HH:mm:ss zzz (yyyy-MM-dd)}.";
    }

    /// <summary>
    /// Restart is a stop followed by a start, with the same arguments the single-action helpers
    /// use. If the stop call throws, the start is never attempted.
    /// </summary>
    private async Task<string> TryRestartService(IWindowsServiceManager service, CancellationToken cancellationToken)
    {
        await service.StopAsync(cancellationToken, 90, 30);
        logger.LogInformation("Service {ServiceName} stopped (for restart).", service.ServiceName);

        await service.StartAsync(cancellationToken, 600, 30);
        logger.LogInformation("Service {ServiceName} started (for restart).", service.ServiceName);

        return $"Service {service.ServiceName} restarted at {DateTimeOffset.Now:HH:mm:ss zzz (yyyy-MM-dd)}.";
    }
    #endregion
}
