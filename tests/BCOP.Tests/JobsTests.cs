/*
 * Tests how the UpdateAgent job prepares an update: how packages are named and placed, how a job
 * picks its packages and updater, and how each package zip is extracted. Job creates and records a
 * real work directory, Zip writes archives into it, and Dispose deletes every recorded directory
 * afterwards. The extraction test calls the extractor steps for each package in the order a job
 * would, and one handled flag is shared across all packages.
 */
using System.IO.Compression;
using BriteNor.BCOP.Models;
using BriteNor.BCOP.Services.Jobs;
using BriteNor.BCOP.Services.Jobs.UpdateAgent;
using BriteNor.BCOP.Update;
using Microsoft.Extensions.Logging.Abstractions;

namespace BCOP.Tests;

/// <summary>
/// The rules of the UpdateAgent job that run before its Windows-only launch step.
/// </summary>
public class JobsTests : IDisposable
{
    /// <summary>
    /// Holds the work directories of the current test so Dispose can delete them. xUnit creates a
    /// new instance for each test, so the list only ever holds that test's folders.
    /// </summary>
    private readonly List<string> workDirectories = [];

    /// <summary>
    /// Builds an UpdateAgent job and creates its work directory up front, because JobDetails and
    /// the extractor read and write files there.
    /// </summary>
    private ActiveAgentJob Job(int id, string? instructions)
    {
        var job = new ActiveAgentJob(new AgentJob { AgentTaskId = id, Type = (JobType)"UpdateAgent", Instructions = instructions });
        job.EnsureJobWorkDirectory();
        workDirectories.Add(job.JobWorkDirectory);
        return job;
    }

    private static void Zip(string path, params string[] entries)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var entry in entries)
        {
            using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
            // Each entry's text is the zip path plus the entry name, so an assertion can tell
            // which archive an extracted file came from.
            writer.Write(path + ":" + entry);
        }
    }

    [Fact]
    public void UpdatePackage_derives_identifiers_and_targets_from_files_and_details()
    {
        // The agent file yields the identifier before the first dash and installs into the
        // program's own folder. It extracts to ".update-" plus the file name without extension,
        // inside the work directory.
        var agent = UpdatePackage.FromFilePath("/w/bcopagent-update-20221123.zip", "/w");
        // Any other name is a plugin: "Reports-2.zip" becomes "Reports", with a target under
        // Plugins.
        var plugin = UpdatePackage.FromFilePath("/w/Reports-2.zip", "/w");
        // Without an Identifier the details fall back to the file name, and the description
        // appends "v" and the version.
        var details = UpdatePackage.FromPackageDetails(new PackageDetails { Filename = "p.zip", Description = "Plugin", Version = "2024-01-01.1", Type = PackageType.Plugin }, "/w");

        Assert.Equal(("bcopagent", "BCOP Management Agent", AppContext.BaseDirectory, Path.Combine("/w", ".update-bcopagent-update-20221123")),
            (agent.PackageIdentifier, agent.Description, agent.TargetPath, agent.SourcePath));
        Assert.Equal(("Reports", Path.Combine(AppContext.BaseDirectory, "Plugins", "Reports")), (plugin.PackageIdentifier, plugin.TargetPath));
        Assert.Equal(("p.zip", "Plugin v2024-01-01.1", Path.Combine(AppContext.BaseDirectory, "Plugins", "p.zip"), Path.Join("/w", "p.zip")),
            (details.PackageIdentifier, details.Description, details.TargetPath, details.PackagePath));
        // Details without a Filename cannot name a package and are rejected.
        Assert.Throws<ArgumentException>(() => UpdatePackage.FromPackageDetails(new PackageDetails { Identifier = "x" }, "/w"));
    }

    [Fact]
    public void JobDetails_takes_packages_from_the_instructions_else_from_the_job_files()
    {
        // The package with a blank filename is dropped, so only "A" remains; the updater comes
        // from its own "updater" entry.
        var instructed = new JobDetails(Job(801, """{"packages":[{"filename":"a.zip","identifier":"A"},{"filename":" "}],"updater":{"filename":"updater-9.zip"}}"""));
        var (packages, updater) = instructed.GetUpdatePackages();
        Assert.Equal("A", packages.Single().PackageIdentifier);
        Assert.Equal("updater-9.zip", updater!.PackageIdentifier);

        // Empty and missing instructions both fall back to the zip files already in the work
        // directory.
        foreach (var instructions in new string?[] { "{}", null })
        {
            var legacyJob = Job(instructions is null ? 802 : 803, instructions);
            Zip(Path.Combine(legacyJob.JobWorkDirectory, "bcopagent-1.zip"), "BCOPAgent.dll");
            Zip(Path.Combine(legacyJob.JobWorkDirectory, "updater-1.zip"), "updater.exe");
            (packages, updater) = new JobDetails(legacyJob).GetUpdatePackages();
            Assert.Equal("bcopagent", packages.Single().PackageIdentifier);
            Assert.Equal("updater", updater!.PackageIdentifier);
        }

        // With no instructions and no zip files there is nothing to update, so exactly Exception
        // is expected.
        Assert.Throws<Exception>(() => new JobDetails(Job(804, null)).GetUpdatePackages());
    }

    [Fact]
    public void Extraction_hands_the_first_updater_to_the_job_and_drops_top_level_settings()
    {
        var jobDetails = new JobDetails(Job(805, null));
        var first = Path.Combine(jobDetails.WorkDirectory, "bcopagent-1.zip");
        var second = Path.Combine(jobDetails.WorkDirectory, "reports-1.zip");
        // The first package holds the updater and settings files at top level, plus a settings
        // file in a subfolder.
        Zip(first, "updater.exe", "appsettings.json", "appsettings.Production.json", "sub/appsettings.json", "BCOPAgent.dll");
        Zip(second, "updater.exe", "Reports.plugin.dll");

        var handled = false;
        foreach (var packagePath in new[] { first, second })
        {
            // The steps run in job order for each package: clear the target, extract, take the
            // updater, then drop settings. The handled flag carries from one package to the next.
            var extractor = new UpdatePackageExtractor(jobDetails, UpdatePackage.FromFilePath(packagePath, jobDetails.WorkDirectory), NullLogger<UpdatePackageExtractor>.Instance);
            extractor.CleanExistingExtractionTargetFolder();
            extractor.ExtractZipFile();
            extractor.HandleUpdaterExecutable(ref handled);
            extractor.RemoveAppSettingsFiles();
        }

        Assert.True(handled);
        // The updater copied for the job is the first package's, since its text names that zip.
        Assert.Equal(first + ":updater.exe", File.ReadAllText(jobDetails.JobUpdaterExecutablePath));
        var extracted = Path.Combine(jobDetails.WorkDirectory, ".update-bcopagent-1");
        // Only the top-level settings files and the updater left the folder; the nested settings
        // file stays.
        Assert.Equal(["BCOPAgent.dll", "sub"], Directory.GetFileSystemEntries(extracted).Select(Path.GetFileName).Order());
        Assert.True(File.Exists(Path.Combine(extracted, "sub", "appsettings.json")));
        // The second package's updater is not left in its extraction folder either.
        Assert.False(File.Exists(Path.Combine(jobDetails.WorkDirectory, ".update-reports-1", "updater.exe")));
    }

    public void Dispose()
    {
        // Deletes each test's work directory together with everything extracted into it.
        foreach (var directory in workDirectories)
            Directory.Delete(directory, recursive: true);
    }
}
