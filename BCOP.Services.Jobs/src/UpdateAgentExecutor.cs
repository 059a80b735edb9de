/*
 * Updates the agent itself. It extracts the update packages from the job details, starts a
 * separate updater executable, and then stops the host application. The updater package is
 * extracted first, if present, and then each update package. One shared flag ensures that only one
 * extraction handles the updater executable. The updater is started with a DTO that describes the
 * caller, whether a Windows service or a plain executable, and the file update tasks. It also gets
 * the name of a mutex this process creates and owns first.
 */
using BriteNor.BCOP.Services.Jobs.UpdateAgent;
using BriteNor.BCOP.Services.WindowsServices;
using BriteNor.BCOP.Update;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Diagnostics;
using System.Runtime.Versioning;

namespace BriteNor.BCOP.Services.Jobs;

[JobApiVersion("7.0")]
public class UpdateAgentExecutor : IJobExecutor
{
    private IActiveAgentJob _activeJob;
    private readonly IWindowsServiceManagerFactory _windowsServiceManagerFactory;
    private readonly IHostApplicationLifetime _hostApplicationLifetime;
    private readonly IServiceProvider _serviceProvider;

    private readonly JobDetails jobDetails;

    /// <summary>
    /// Kept in a field so the owned mutex stays referenced after RunUpdaterExecutable returns.
    /// </summary>
    private Mutex? mutex;

    public UpdateAgentExecutor(
        IActiveAgentJob activeJob,
        IWindowsServiceManagerFactory windowsServiceManagerFactory,
        IHostApplicationLifetime hostApplicationLifetime,
        IServiceProvider serviceProvider
        )
    {
        _activeJob = activeJob;
        _windowsServiceManagerFactory = windowsServiceManagerFactory;
        _hostApplicationLifetime = hostApplicationLifetime;
        _serviceProvider = serviceProvider;

        jobDetails = new(_activeJob);
    }

    [SupportedOSPlatform("windows")]
    public async Task<string> Execute(IEnumerable<string> jobFiles, Action<string> progressUpdateCallback, CancellationToken cancellationToken)
    {
        _activeJob.EnsureJobWorkDirectory();

        var (updatePackages, updaterPackage) = jobDetails.GetUpdatePackages();
        // With no update packages, nothing is extracted, no updater starts and the application
        // keeps running.
        if (updatePackages.Count == 0)
        {
            return "No update package information supplied by BCOP Management Server.";
        }

        // Shared across all extractions so the updater executable is handled by only one package,
        // the updater package first when present.
        bool updaterHandled = false;
        if (updaterPackage != null)
        {
            ExtractPackage(updaterPackage, ref updaterHandled);
        }

        foreach (var updatePackage in updatePackages)
        {
            ExtractPackage(updatePackage, ref updaterHandled);
        }

        // Throws FileNotFoundException if no extraction left the updater executable at the
        // expected path, before any process is started.
        EnsureJobUpdaterExecutableExists();

        progressUpdateCallback($"Update package(s) extracted ({updatePackages.Count}). Starting updater executable.");

        // Copies the update packages into a FileUpdateTask array for the DTO. The updater package
        // is not included.
        FileUpdateTask[] tasks = [.. updatePackages];
        var pid = RunUpdaterExecutable(tasks);

        // Runs only after the updater process has started, and sets exit code 0 before asking the
        // host to stop.
        StopApplication();

        await Task.CompletedTask;

        return $"Updater executable started for {updatePackages.Count} packages. [PID = {pid}]";
    }

    private void ExtractPackage(UpdatePackage updatePackage, ref bool updaterHandled)
    {
        // ActivatorUtilities resolves the extractor's other constructor arguments from the service
        // provider and passes jobDetails and the package explicitly.
        var updatePackageExtractor = ActivatorUtilities.CreateInstance<UpdatePackageExtractor>(_serviceProvider, jobDetails, updatePackage);
        updatePackageExtractor.CleanExistingExtractionTargetFolder();
        updatePackageExtractor.ExtractZipFile();
        // The flag is passed by reference, so a value set here is seen by every later package in
        // Execute's loop.
        updatePackageExtractor.HandleUpdaterExecutable(ref updaterHandled);
        updatePackageExtractor.RemoveAppSettingsFiles();
    }

    private void StopApplication(int exitCode = 0)
    {
        Environment.ExitCode = exitCode;
        _hostApplicationLifetime.StopApplication();
    }

    private void EnsureJobUpdaterExecutableExists()
    {
        if (!File.Exists(jobDetails.JobUpdaterExecutablePath))
            throw new FileNotFoundException("Missing updater executable.", jobDetails.JobUpdaterExecutablePath);
    }

    [SupportedOSPlatform("windows")]
    private int RunUpdaterExecutable(FileUpdateTask[] fileUpdateTasks)
    {
        // The UTC timestamp adds 14 digits to the second, so two runs in the same second produce
        // the same name.
        var mutexName = $"update-bcopagent-{DateTime.UtcNow:yyyyMMddHHmmss}";

        UpdateDTO updateDTO;
        try
        {
            // Let's check if the job runs as a child process of BCOP Agent
            // by testing whether the current process identifier corresponds
            // to a windows service (i.e. its process identifier)

            var service = _windowsServiceManagerFactory.CreateWindowsServiceManager((uint)Environment.ProcessId);

            updateDTO = new()
            {
                JobIdentifier = jobDetails.AgentTaskId.ToString(),
                AgentTaskId = jobDetails.AgentTaskId,
                JobReferenceNo = jobDetails.JobReferenceNo,

                CallerType = CallerType.Service,
                CallerName = service.ServiceName,
                RestartApp = true,

                ReportPipeName = JobAPI.UPDATE_REPORT_PIPE_NAME,
                FileUpdateTasks = fileUpdateTasks,
            };
        }
        catch (ServiceNotFoundByPidException)
        {
            // Differs from the service branch only in CallerType and CallerName. CallerName is the
            // main module path, or an empty string when that is null.
            updateDTO = new()
            {
                JobIdentifier = jobDetails.AgentTaskId.ToString(),
                AgentTaskId = jobDetails.AgentTaskId,
                JobReferenceNo = jobDetails.JobReferenceNo,

                CallerType = CallerType.Executable,
                CallerName = Process.GetCurrentProcess().MainModule?.FileName ?? "",
                RestartApp = true,

                ReportPipeName = JobAPI.UPDATE_REPORT_PIPE_NAME,
                FileUpdateTasks = fileUpdateTasks,
            };
        }

        // The working directory is the application base directory, and the only argument is the
        // mutex name in double quotes.
        var psi = new ProcessStartInfo
        {
            UseShellExecute = false,
            WorkingDirectory = AppContext.BaseDirectory,
            FileName = jobDetails.JobUpdaterExecutablePath,
            Verb = "runas",
            Arguments = '"' + mutexName + '"',     // Start argument: names mutex
        };

        // Created with initial ownership before the updater starts, so the mutex is already held
        // when the process receives its name.
        mutex = new(true, mutexName);
        var process = UpdateIPC.StartProcessAndSendDto(psi, updateDTO, mutexName);
        return process.Id;
    }
}
