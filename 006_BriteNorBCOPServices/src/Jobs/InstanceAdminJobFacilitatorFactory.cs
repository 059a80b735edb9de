using BriteNor.BCOP.Services.Powershell;
using BriteNor.BCOP.Services.Scanners;

namespace BriteNor.BCOP.Services.Jobs;

/// <summary>
/// Gives each job its own facilitator that shares the scanner and session pool.
/// </summary>
public class InstanceAdminJobFacilitatorFactory : IInstanceAdminJobFacilitatorFactory
{
    private IServerInstanceScanner serverInstanceInfoProvider;
    private readonly IPowershellRunnerPool powershellRunnerPool;

    public InstanceAdminJobFacilitatorFactory(IServerInstanceScanner serverInstanceInfoProvider, IPowershellRunnerPool powershellRunnerPool)
    {
        this.serverInstanceInfoProvider = serverInstanceInfoProvider;
        this.powershellRunnerPool = powershellRunnerPool;
    }

    public IInstanceAdminJobFacilitator CreateFacilitator(IActiveAgentJob activeJob)
    {
        return new InstanceAdminJobFacilitator(activeJob, this.serverInstanceInfoProvider, this.powershellRunnerPool);
    }
}
