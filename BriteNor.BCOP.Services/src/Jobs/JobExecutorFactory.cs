/*
 * Maps a job's type to an executor class supplied by the loader and builds that executor through
 * dependency injection. The type map is loaded on first use, or upfront via
 * LoadExecutorsProactively, and kept for later calls; each created executor receives a new
 * ActiveAgentJob wrapping the job, which is also returned beside it.
 */
using BriteNor.BCOP.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;

namespace BriteNor.BCOP.Services.Jobs;

public class JobExecutorFactoryResult
{
    public JobExecutorFactoryResult(IJobExecutor jobExecutor, IActiveAgentJob? activeJob)
    {
        JobExecutor = jobExecutor;
        ActiveJob = activeJob;
    }

    public IJobExecutor JobExecutor { get; }

    public IActiveAgentJob? ActiveJob { get; }

    /// <summary>
    /// Lets callers write var (executor, activeJob) = factory.CreateJobExecutor(job).
    /// </summary>
    public void Deconstruct(out IJobExecutor jobExecutor, out IActiveAgentJob? activeJob)
    {
        jobExecutor = JobExecutor;
        activeJob = ActiveJob;
    }
}

public class JobExecutorFactory : IJobExecutorFactory
{
    private readonly ILogger<JobExecutorFactory> logger;
    private readonly IServiceProvider serviceProvider;
    private readonly IJobExecutorLoader jobExecutorLoader;
    private Dictionary<JobType, Type>? lookup;

    public JobExecutorFactory(ILogger<JobExecutorFactory> logger, IServiceProvider serviceProvider, IJobExecutorLoader jobExecutorLoader)
    {
        this.logger = logger;
        this.serviceProvider = serviceProvider;
        this.jobExecutorLoader = jobExecutorLoader;
    }

    private Dictionary<JobType, Type> Lookup
    {
        get
        {
            if (lookup is null)
            {
                LoadExecutors();
            }

            return lookup;
        }
    }

    [MemberNotNull(nameof(lookup))]
    private void LoadExecutors()
    {
        lookup = jobExecutorLoader.LoadExecutors();
    }

    public IEnumerable<JobType> SupportedJobs => Lookup.Select((item) => item.Key);

    public JobExecutorFactoryResult CreateJobExecutor(AgentJob job)
    {
        if (!Lookup.TryGetValue(job.Type, out var lookupResult))
        {
            throw new NotImplementedException($"Job execution of type {job.Type} not implemented.");
        }

        logger.LogDebug("Create job executor of type {ExecutorType} for job {JobId} ({JobType})", lookupResult.Name, job.GetFullReference(), job.Type);
        var activeJob = new ActiveAgentJob(job);

        // ActivatorUtilities fills the constructor from the service provider and uses the passed
        // activeJob for a matching parameter, so executors can take the job wrapper alongside
        // registered services.
        return new JobExecutorFactoryResult((IJobExecutor)ActivatorUtilities.CreateInstance(this.serviceProvider, lookupResult, activeJob), activeJob);
    }

    /// <summary>
    /// Calling this again reloads the executors and replaces the whole map.
    /// </summary>
    public void LoadExecutorsProactively()
    {
        this.LoadExecutors();
    }
}
