/*
 * Wraps an active agent job to supply an update run's settings and its packages. The constructor
 * reads the job's UpdateInstructions once, or uses a default instance when the job has none.
 * GetUpdatePackages then picks where the packages come from: the instruction package list when
 * present, otherwise the .zip files lying in the job work directory. Both routes return the
 * regular packages and, separately, the package carrying the updater, if any.
 */
using BriteNor.BCOP.Models;
using BriteNor.BCOP.Services;
using BriteNor.BCOP.Update;
using Microsoft.Extensions.Logging;

namespace BriteNor.BCOP.Services.Jobs.UpdateAgent;

internal class JobDetails
{
    private readonly IActiveAgentJob activeJob;
    public readonly UpdateInstructions instructions;

    public JobDetails(IActiveAgentJob activeJob)
    {
        this.activeJob = activeJob;

        // The empty default keeps instructions non-null, so callers only need to check its
        // Packages.
        instructions = this.activeJob.HasInstructions ? this.activeJob.GetInstructions<UpdateInstructions>() : new();
    }

    public IActiveAgentJob ActiveJob => activeJob;
    public int AgentTaskId => activeJob.Job.GetVersionIndependentAgentTaskId();
    /// <summary>
    /// Falls back to the agent task id when the job carries no reference number.
    /// </summary>
    public int JobReferenceNo => activeJob.Job.JobReferenceNo ?? activeJob.Job.GetVersionIndependentAgentTaskId();

    public static string UpdaterExecutable => "updater.exe";
    /// <summary>
    /// Fixed spot in the job work directory where UpdatePackageExtractor copies the updater
    /// executable taken from a package.
    /// </summary>
    public string JobUpdaterExecutablePath => Path.Combine(activeJob.JobWorkDirectory, UpdaterExecutable);

    public string WorkDirectory => activeJob.JobWorkDirectory;

    public (List<UpdatePackage> packages, UpdatePackage? updater) GetUpdatePackages()
    {
        // support the legacy method of triggering this job, which reads packages from the working directory
        if (!activeJob.HasInstructions || instructions.Packages == null)
        {
            return GetFallbackUpdatePackagesFromFiles();
        }

        return GetUpdatePackagesFromInstructions();
    }

    private (List<UpdatePackage> packages, UpdatePackage? updater) GetUpdatePackagesFromInstructions()
    {
        if (instructions.Packages == null)
        {
            throw new ArgumentNullException(nameof(instructions));
        }

        // get configured package info objects
        UpdatePackage? updaterPackage = null;
        var packages = new List<UpdatePackage>(instructions.Packages.Count());
        // Entries with a blank filename are skipped, so the result can hold fewer packages than
        // the instructions list.
        foreach (var package in instructions.Packages.Where(package => !String.IsNullOrWhiteSpace(package.Filename)))
        {
            packages.Add(UpdatePackage.FromPackageDetails(package, WorkDirectory));
        }

        // The updater is optional; without a filename none is returned rather than an exception.
        if (instructions.Updater?.Filename != null)
        {
            updaterPackage = UpdatePackage.FromPackageDetails(instructions.Updater, WorkDirectory);
        }

        return (packages, updaterPackage);
    }

    private (List<UpdatePackage> packages, UpdatePackage? updater) GetFallbackUpdatePackagesFromFiles()
    {
        // Only top-level .zip files are picked up, and finding none fails the job.
        var files = Directory.GetFiles(WorkDirectory, "*.zip");
        if (files.Length == 0)
        {
            throw new Exception("No update packages found in job work directory.");
        }

        UpdatePackage? updaterPackage = null;
        var packages = new List<UpdatePackage>(files.Length);
        foreach (var file in files)
        {
            var package = UpdatePackage.FromFilePath(file, WorkDirectory);
            // A zip whose identifier is updater, e.g. updater-x.zip, is set aside as the updater;
            // if several match, the last one enumerated is kept.
            if (package.PackageIdentifier.Equals("updater", StringComparison.InvariantCultureIgnoreCase))
            {
                updaterPackage = package;
            }
            else
            {
                packages.Add(package);
            }
        }

        return (packages, updaterPackage);
    }
}
