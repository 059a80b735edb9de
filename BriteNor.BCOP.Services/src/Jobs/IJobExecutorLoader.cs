using BriteNor.BCOP.Models;

namespace BriteNor.BCOP.Services.Jobs;


/// <summary>
/// Resolves executor types from plugins by job type.
/// </summary>
public interface IJobExecutorLoader
{
    /// <summary>
    /// Load plugin executing given job type.
    /// </summary>
    /// <returns>Type of the job executor in dictionary where key is a <see cref="JobType"/> the executor can execute</returns>
    /// <exception cref="IncompatiblePluginException">Plugin for one of the supported jobs is found but the plugin has incorrect API version and cannot be used.</exception>
    Dictionary<JobType, Type> LoadExecutors();
}
