using BriteNor.BCOP.Models;
using BriteNor.BCOP.Services.Plugins;
using Microsoft.Extensions.Logging;
using System.Reflection;
using System.Text.RegularExpressions;

namespace BriteNor.BCOP.Services.Jobs;

#pragma warning disable CA1307 // indexerOf(string, char) is fine

internal partial class JobExecutorLoader : IJobExecutorLoader
{
    /// <summary>
    /// Gets a Regex that is used to remove the prefix namespace segments and postfix segments we're not interested in for the JobType.
    /// </summary>
    private readonly Regex NamespaceCleanup;

    /// <summary>
    /// Gets a Regex that is used to remove the Executor postfix.
    /// </summary>
    private readonly Regex ExecutorPostfix;

    private ILogger<JobExecutorLoader> logger;
    private IPluginLoader pluginLoader;

    public JobExecutorLoader(ILogger<JobExecutorLoader> logger, IPluginLoader pluginLoader)
    {
        this.logger = logger;
        this.pluginLoader = pluginLoader;
        this.NamespaceCleanup = GetNamespaceCleanupRegex();
        this.ExecutorPostfix = GetExecutorPostfixRegex();
    }

    /// <summary>
    /// Strips optional leading "BriteNor.", "BCOP.", "Services." and a trailing "Job"/"Jobs"
    /// segment. Example: "BriteNor.BCOP.Services.Foo.Jobs" gives "Foo".
    /// </summary>
    [GeneratedRegex(@"^(BriteNor\.)?(BCOP\.)?(Services\.)?(?<minimalNamespace>.*?)((\.Services\.|\.)?Jobs?)$")]
    private static partial Regex GetNamespaceCleanupRegex();

    [GeneratedRegex(@"Executor$")]
    private static partial Regex GetExecutorPostfixRegex();

    /// <summary>
    /// Get all IJobExecutors from the given assembly.
    /// </summary>
    /// <param name="namespacedAssembly">The assembly we're examining for IJobExecutors.</param>
    /// <returns>A Dictionary containing the JobTypes and IJobExecutor Type.</returns>
    private Dictionary<JobType, Type> GetJobExecutorsInAssembly(NamespacedAssembly namespacedAssembly)
    {
        // Executors are checked against this API version: the major must be supported and the
        // minimum must not exceed it.
        var applicationVersion = Version.Parse(JobAPI.VERSION);
        Dictionary<JobType, Type> result = [];
        var assembly = namespacedAssembly.Assembly;

        try
        {
            var assemblyName = assembly.GetName().Name ?? "";

            // Only concrete types implementing IJobExecutor count; GetTypes throws for assemblies
            // whose types cannot all load, caught below.
            foreach (Type testType in assembly.GetTypes().Where(testType => testType.GetInterfaces().Contains(typeof(IJobExecutor))).Where(testType => !testType.IsAbstract))
            {
                // An error on one executor, including a duplicate job type from Add, skips that
                // executor alone.
                try
                {
                    var jobType = GetJobType(testType, namespacedAssembly.PluginNamespace);

                    if (!JobApiVersionAttribute.ExecutorSupportsMajorApiVersion(testType, applicationVersion))
                    {
                        logger.LogWarning("[{AssemblyName}]: JobExecutor for job type {JobType} only works with major API version(s) v{MajorApiVersion}; but we're on v{CurrentMajorApiVersion} ({CurrentApiVersion}).", assemblyName, jobType, string.Join(", v", JobApiVersionAttribute.GetSupportedMajorApiVersionsForExecutor(testType)), applicationVersion.Major, applicationVersion);
                        continue;
                    }

                    var executorMinimalJobApiVersion = JobApiVersionAttribute.GetMinimalApiVersionForExecutor(testType);

                    if (executorMinimalJobApiVersion > applicationVersion)
                    {
                        logger.LogWarning("[{AssemblyName}]: JobExecutor for job type {JobType} requires minimal API version {MinimalApiVersion}; we only support {CurrentApiVersion}.", assemblyName, jobType, executorMinimalJobApiVersion, applicationVersion);
                        continue;
                    }

                    result.Add(jobType, testType);
                    logger.LogDebug("[{AssemblyName}]: JobExecutor registered for job type {JobType}", assemblyName, jobType);
                }
                catch (Exception e)
                {
                    logger.LogWarning(e, "[{AssemblyName}]: {ErrorMessage}", assemblyName, e.Message);
                }
            }
        }
        catch (Exception e)
        {
            // does not have a name (dynamic assembly)
            logger.LogWarning("[{AssemblyName}]: {ErrorMessage}", assembly.FullName, e.Message);
        }

        return result;
    }

    /// <summary>
    /// A plugin's name replaces the namespace-derived prefix. Example: plugin "Acme" with type
    /// "SyncExecutor" gives job type "Acme.Sync".
    /// </summary>
    private JobType GetJobType(Type executorType, string pluginNamespace = "")
    {
        if (pluginNamespace == "")
        {
            pluginNamespace = NamespaceCleanup.Replace(executorType.Namespace ?? "", "${minimalNamespace}");
        }

        var typeName = ExecutorPostfix.Replace(executorType.Name, "");
        // Trim drops the leading dot when the namespace part is empty.
        var jobType = $"{pluginNamespace}.{typeName}".Trim('.');

        return (JobType)jobType;
    }

    /// <summary>
    /// Load all JobExecutors in current Instance.
    /// </summary>
    /// <returns>Dictionary whose key contains the JobType and value the JobExecutor Type.</returns>
    public Dictionary<JobType, Type> LoadExecutors()
    {
        Dictionary<JobType, Type> result = [];

        NamespacedAssembly[] assemblies =
        [
            Assembly.GetExecutingAssembly() // a default JobExecutor is always available in the same assembly as this Factory
        ];

        try
        {
            var assemblyFile = Path.Combine(AppContext.BaseDirectory, "BCOP.Services.Jobs.dll");

            if (File.Exists(assemblyFile))
            {
                // Load failure only logs a warning; built-in and plugin executors still load.
                assemblies = [.. assemblies, Assembly.LoadFrom(assemblyFile)]; // include defined jobs
            }
        }
        catch (Exception e)
        {
            logger.LogWarning("Unable to load assembly with included default BCOP jobs: {Message}", e.Message);
        }

        assemblies = [.. assemblies, .. pluginLoader.LoadedPlugins.Select(plugin => new NamespacedAssembly(plugin))];

        // walk all assemblies with distinct job executors, the first assembly registering a job type keeps it
        foreach (var assembly in assemblies.Distinct())
        {
            foreach (var namespacedJobExecutor in GetJobExecutorsInAssembly(assembly))
            {
                if (!result.ContainsKey(namespacedJobExecutor.Key))
                {
                    result.Add(namespacedJobExecutor.Key, namespacedJobExecutor.Value);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// An empty PluginNamespace means the job type is taken from the type's own namespace.
    /// </summary>
    public record NamespacedAssembly(Assembly Assembly, string PluginNamespace = "")
    {
        public NamespacedAssembly(EnabledPluginInfo pluginInfo)
            : this(pluginInfo.Assembly, pluginInfo.Name)
        {

        }

        public static implicit operator NamespacedAssembly(Assembly assembly) => new(assembly);
    }
}
#pragma warning restore CA1307 // Specify StringComparison for clarity
