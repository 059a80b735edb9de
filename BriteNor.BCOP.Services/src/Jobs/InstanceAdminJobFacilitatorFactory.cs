/*
 * Takes the scanner and session pool once, through its constructor, and hands those same two
 * objects to every facilitator it builds, so only the job changes between facilitators.
 */
using BriteNor.BCOP.Services.Powershell;
using BriteNor.BCOP.Services.Scanners;

namespace BriteNor.BCOP.Services.Jobs;

/// <summary>
/// Gives each job its own facilitator that shares the scanner and session pool.
/// </summary>
public class InstanceAdminJobFacilitatorFactory : IInstanceAdminJobFacilitatorFactory
{
    private IServerInstanceScanner serverInstanceScanner;
    private readonly IPowershellRunnerPool powershellRunnerPool;

    public InstanceAdminJobFacilitatorFactory(IServerInstanceScanner serverInstanceScanner, IPowershellRunnerPool powershellRunnerPool)
    {
        this.serverInstanceScanner = serverInstanceScanner;
        this.powershellRunnerPool = powershellRunnerPool;
    }

    public IInstanceAdminJobFacilitator CreateFacilitator(IActiveAgentJob activeJob)
    {
        // Each call returns a new facilitator, even for the same job; nothing is cached between
        // calls.
        return new InstanceAdminJobFacilitator(activeJob, this.serverInstanceScanner, this.powershellRunnerPool);
    }
}
