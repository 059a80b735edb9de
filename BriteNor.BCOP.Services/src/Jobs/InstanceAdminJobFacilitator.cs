/*
 * Checks that the server instance named by the current job exists, is running and has the job's
 * tenant mounted, and hands out a PowerShell runner for that instance. Every public method goes
 * through GetServerInstance, which asks the scanner again on each call and throws instead of
 * returning null, so any returned instance was found.
 */
using BriteNor.BCOP.Models;
using BriteNor.BCOP.Services.Powershell;
using BriteNor.BCOP.Services.Scanners;
using System.Runtime.CompilerServices;

namespace BriteNor.BCOP.Services.Jobs;

public class InstanceAdminJobFacilitator : IInstanceAdminJobFacilitator
{
    private readonly IActiveAgentJob activeJob;
    private readonly IServerInstanceScanner serverInstanceScanner;
    private readonly IPowershellRunnerPool powershellRunnerPool;
    private readonly AgentJob job;

    public InstanceAdminJobFacilitator(IActiveAgentJob activeJob, IServerInstanceScanner serverInstanceScanner, IPowershellRunnerPool powershellRunnerPool)
    {
        this.activeJob = activeJob;
        this.serverInstanceScanner = serverInstanceScanner;
        this.powershellRunnerPool = powershellRunnerPool;
        this.job = this.activeJob.Job;
    }

    /// <summary>
    /// The method name passed in becomes the prefix of the exception message, so a failure shows
    /// which check asked for the instance.
    /// </summary>
    public ServerInstance GetServerInstance([CallerMemberName] string callingMethodName = nameof(GetServerInstance))
    {
        if (string.IsNullOrWhiteSpace(job.Instance))
        {
            throw new Exception($"{callingMethodName}: No {nameof(job.Instance)} supplied by job {job.GetFullReference()} while one is needed for execution.");
        }

        return serverInstanceScanner.GetServerInstance(job.Instance, true) ??
               throw new Exception($"{callingMethodName}: No server instance named {job.Instance} found on machine, but required by job {job.GetFullReference()} for execution.");
    }

    public void EnsureServerInstanceExists()
    {
        GetServerInstance(nameof(EnsureServerInstanceExists));
    }

    public void EnsureServerInstanceRunning()
    {
        var serverInstance = GetServerInstance(nameof(EnsureServerInstanceRunning));

        if (!serverInstance.IsRunning)
        {
            throw new Exception($"{nameof(EnsureServerInstanceRunning)}: Server instance named {job.Instance} is currently not running, but that is required by job {job.GetFullReference()} for execution.");
        }

        // An empty Tenant skips the tenant check; otherwise a tenant Id must match exactly, using
        // case-sensitive ordinal comparison.
        if (job.Tenant != "" && !serverInstance.Tenants.Any(tenant => tenant.Id == job.Tenant))
        {
            throw new Exception($"{nameof(EnsureServerInstanceRunning)}: Server instance named {job.Instance} has currently no tenant named {job.Tenant} mounted, but that is required by job {job.GetFullReference()} for execution.");
        }
    }

    public ReadOnlySpan<char> GetServerInstancePath()
    {
        return GetServerInstance(nameof(GetServerInstancePath)).Path;
    }

    public async Task<IPowershellRunner> GetInstancePowershellRunner()
    {
        // The folder is created first so the runner is not pointed at a working directory that
        // does not yet exist.
        this.activeJob.EnsureJobWorkDirectory();

        var serverInstance = GetServerInstance(nameof(GetInstancePowershellRunner));

        var powershellRunner = await powershellRunnerPool.GetPowershellRunner(serverInstance.Path);
        await powershellRunner.SetWorkingDirectory(this.activeJob.JobWorkDirectory);

        return powershellRunner;
    }
}
