/*
 * Prepares one extracted update package inside the job work directory. The expected order is to
 * clean the extraction folder, extract the archive into it, then pull out the updater executable
 * and drop the appsettings files. After these steps SourcePath holds neither the updater nor
 * top-level appsettings files.
 */
using BriteNor.BCOP.Update;
using Microsoft.Extensions.Logging;

namespace BriteNor.BCOP.Services.Jobs.UpdateAgent;

internal class UpdatePackageExtractor
{
    private readonly JobDetails jobDetails;
    private readonly UpdatePackage updatePackage;
    private readonly ILogger<UpdatePackageExtractor> logger;

    public UpdatePackageExtractor(JobDetails jobDetails, UpdatePackage updatePackage, ILogger<UpdatePackageExtractor> logger)
    {
        this.jobDetails = jobDetails;
        this.updatePackage = updatePackage;
        this.logger = logger;
    }

    /// <summary>
    /// Makes sure that the update package is extracted to a clean folder.
    /// </summary>
    internal void CleanExistingExtractionTargetFolder()
    {
        var targetFolder = updatePackage.SourcePath;
        // Removing the whole folder matters because extracting with overwrite replaces matching
        // files but leaves files from an earlier run in place.
        if (Directory.Exists(targetFolder))
        {
            Directory.Delete(targetFolder, true);
        }
    }

    internal void ExtractZipFile()
        => System.IO.Compression.ZipFile.ExtractToDirectory(updatePackage.PackagePath, updatePackage.SourcePath, true);

    /// <summary>
    /// The caller shares handled across packages: the first package holding the executable copies
    /// it to the job updater path and sets the flag, and later packages only delete their own copy.
    /// </summary>
    internal void HandleUpdaterExecutable(ref bool handled)
    {
        string updaterExecutablePath = Path.Join(updatePackage.SourcePath, JobDetails.UpdaterExecutable);
        if (!File.Exists(updaterExecutablePath))
        {
            return;
        }

        // make sure there's no pending updater executable to be overwritten
        if (!handled)
        {
            // File.Copy without overwrite fails on an existing file, hence the delete first.
            if (File.Exists(jobDetails.JobUpdaterExecutablePath))
            {
                File.Delete(jobDetails.JobUpdaterExecutablePath);
            }

            File.Copy(updaterExecutablePath, jobDetails.JobUpdaterExecutablePath);
            handled = true;
        }

        // remove from extracted archive
        File.Delete(updaterExecutablePath);
    }

    internal void RemoveAppSettingsFiles()
    {
        //AppSettings files we can simply purge. They're usually a source for tricky business logic.
        foreach (var file in Directory.EnumerateFiles(updatePackage.SourcePath, "appsettings*.json", SearchOption.TopDirectoryOnly))
        {
            try
            {
                File.Delete(file);
            }
            catch
            {
                // leave them there if we can't delete them
                logger.LogWarning("Unable to remove AppSettings file: {Filename}", Path.GetFileName(file));
            }
        }
    }
}
