/*
 * Runs one cleanup pass three seconds after start. It then repeats the job-directory pass every 30
 * minutes until the host stops. Cancellation during any wait or step is swallowed so shutdown
 * stays quiet. An unexpected exception sets Environment.ExitCode to 1 and is rethrown, which
 * Program's stop handler turns into a failing exit.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BriteNor.BCOP.Agent.Workers;

/// <summary>
/// Removes the updater executable once at startup, then every 30 minutes deletes job folders under
/// _work/&lt;job type&gt;/&lt;job&gt; created more than 14 days ago.
/// </summary>
public class JobWorkdirCleanupWorker : BackgroundService
{
    private readonly ILogger<JobWorkdirCleanupWorker> _logger;
    /// <summary>
    /// One minute in milliseconds, so 30 * MIN is 1,800,000 ms for the Task.Delay below.
    /// </summary>
    private const int MIN = 60 * 1000;

    public JobWorkdirCleanupWorker(ILogger<JobWorkdirCleanupWorker> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// The directory of the entry assembly, falling back to the current directory when no directory
    /// can be derived from it.
    /// </summary>
    protected static string InstallationDirectory =>
        Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly()?.Location) ??
        Environment.CurrentDirectory;
    protected static string WorkDirectory => Path.Join(InstallationDirectory, "_work");

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (stoppingToken.IsCancellationRequested)
        {
            return;
        }
    
        try
        {
            await Task.Delay(3000, stoppingToken);
            
            await CleanupUpdaterExecutable(stoppingToken);

            // The check comes before each pass, and the delay takes the token, so a stop request
            // ends the loop within the wait.
            while (!stoppingToken.IsCancellationRequested)
            {
                await CleanupJobWorkdirs(stoppingToken);

                await Task.Delay(30 * MIN, stoppingToken);
            }
        }
        catch when (stoppingToken.IsCancellationRequested)
        {
        }
        catch
        {
            // The exit code is set before rethrowing so the root host's ApplicationStopped
            // callback sees a non-zero value.
            Environment.ExitCode = 1;
            throw;
        }
    }

    private async Task CleanupUpdaterExecutable(CancellationToken stoppingToken)
    {
        if (stoppingToken.IsCancellationRequested)
        {
            return;
        }

        try
        {
            // Only this single file in the installation directory is removed; its absence is the
            // normal case and returns quietly.
            var updaterPath = Path.Combine(InstallationDirectory, "updater.exe");

            if (!File.Exists(updaterPath))
            {
                return;
            }

            _logger.LogDebug("Remove updater executable from installation directory");
            File.Delete(updaterPath);
        }
        catch when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError("Generic error while deleting updater executable: {ErrorMessage}", ex.Message);
        }

        await Task.CompletedTask;
    }

    private async Task CleanupJobWorkdirs(CancellationToken stoppingToken)
    {
        if (stoppingToken.IsCancellationRequested)
        {
            return;
        }

        // The threshold is fixed once per pass. A job folder created 15 days ago has a creation
        // time earlier than it and is deleted, while one created 13 days ago is kept.
        var thresholdDateTime = DateTime.UtcNow.AddDays(-14);
        _logger.LogInformation("Cleanup job work directories - Remove everything created before {TresholdDatetimeUtc}",
            thresholdDateTime.ToString("u"));

        try
        {
            if (!Directory.Exists(WorkDirectory))
            {
                _logger.LogDebug("Work directory '{Directory}' does not exist yet", WorkDirectory);
                await Task.CompletedTask;
                return;
            }

            // Only the second level is examined. Job-type folders themselves and any files lying
            // directly in them or in _work are never removed.
            var jobTypeDirectories = Directory.GetDirectories(WorkDirectory);
            foreach (var jobTypeDirectory in jobTypeDirectories)
            {
                var jobDirectories = Directory.GetDirectories(jobTypeDirectory);
                foreach (var jobDirectory in jobDirectories)
                {
                    var dirInfo = new DirectoryInfo(jobDirectory);
                    // Age is judged by creation time only, so recent writes inside an old job
                    // folder do not keep it.
                    if (dirInfo.CreationTimeUtc >= thresholdDateTime)
                    {
                        continue;
                    }

                    _logger.LogDebug("Remove directory {Directory}, created at {CreationTimeUtc}", dirInfo.Name,
                        dirInfo.CreationTimeUtc.ToString("u"));

                    try
                    {
                        // Each deletion has its own catch, so one locked or unreadable folder is
                        // logged and skipped without stopping the rest of the pass.
                        dirInfo.Delete(recursive: true);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning("Error while deleting job work directory ({Directory}): {ErrorMessage}",
                            dirInfo.FullName, ex.Message);
                    }
                }
            }

            await Task.CompletedTask;
        }
        catch when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Failures while listing directories end only this pass. The loop in ExecuteAsync
            // tries again after the next 30-minute delay.
            _logger.LogError("Generic error while deleting job work directories: {ErrorMessage}", ex.Message);
        }
    }
}
