using BriteNor.BCOP.Models;

namespace BriteNor.BCOP.Services.Jobs;

public interface IJobExecutorFactory
{
    /// <summary>
    /// Job types this factory can create executors for.
    /// </summary>
    public IEnumerable<JobType> SupportedJobs { get; }

    /// <summary>
    /// Creates a job executor capable of executing what is needed to complete the job (<paramref name="job"/>).
    /// </summary>
    /// <remarks>
    /// This method should throw only exceptions it catches internally. I.e. it should not pass any exceptions running the plugin e.g. executes.
    /// </remarks>
    JobExecutorFactoryResult CreateJobExecutor(AgentJob job);

    /// <summary>
    /// By default <see cref="JobExecutorLoader"/> loads plugins lazily. This method allows to eagerly prefetch type description for used plugins.
    /// </summary>
    void LoadExecutorsProactively();
}
