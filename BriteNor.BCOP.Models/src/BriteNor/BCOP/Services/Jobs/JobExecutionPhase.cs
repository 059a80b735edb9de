/*
 * Names job phases; members are numbered implicitly in order, so default(JobExecutionPhase) is
 * Initialization, not NotStarted.
 */
namespace BriteNor.BCOP.Services.Jobs;

public enum JobExecutionPhase
{
    Initialization,
    Preparation,
    Execution,
    NotStarted,
    PreparingFiles,
    Executing,
    Completing
}
