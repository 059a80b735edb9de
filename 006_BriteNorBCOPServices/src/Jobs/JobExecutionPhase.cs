namespace BriteNor.BCOP.Services.Jobs;


internal enum JobExecutionPhase
{
    /// <summary>
    /// Phases are declared in the order a job passes through them.
    /// </summary>
    Initialization,
    Preparation,
    Execution,
}
