/*
 * Registers the three agent tasks as transient IWorkerTask services, so each resolution of the
 * task list creates new instances, each with its own flags and deadlines.
 */
using BriteNor.BCOP.Agent.Tasks;

namespace Microsoft.Extensions.DependencyInjection;

public static class BcopAgentTasksServiceCollectionExtensions
{
    public static IServiceCollection AddBcopAgentTasks(this IServiceCollection services)
    {
        services.AddTransient<IWorkerTask, CollectLongRunningQueriesTask>();
        services.AddTransient<IWorkerTask, ScanServerInstancesTask>();
        services.AddTransient<IWorkerTask, RetrieveAndExecuteJobsTask>();

        return services;
    }
}
