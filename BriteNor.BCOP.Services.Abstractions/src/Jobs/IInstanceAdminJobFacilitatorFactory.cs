namespace BriteNor.BCOP.Services.Jobs
{
    /// <summary>
    /// This factory implementation selects an appropriate Admin Job facilitator based on jobs loaded from an agent job file at the given path.
    /// This is a convenient approach to the transition from older agents to newer agents that offer both kinds of servers, allowing both Classic and
    /// Enterprise agent jobs to be serviced by the same agent.
    /// </summary>
    public interface IInstanceAdminJobFacilitatorFactory
    {
        /// <summary>
        /// Builds a facilitator for one active job; the choice of implementation depends on that
        /// job.
        /// </summary>
        IInstanceAdminJobFacilitator CreateFacilitator (IActiveAgentJob activeJob);
    }
}
