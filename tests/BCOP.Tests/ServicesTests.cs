/*
 * Tests rules of the service layer. They cover which job API majors an executor declares and which
 * executors the loader keeps, and which runner strategy a platform version selects. They also
 * cover how PowerShell errors are classified and unwrapped, how PSObject properties are read,
 * where a job keeps its folder, and how a long running query event is split. The executor classes
 * at the end are fixtures that JobExecutorLoader finds when the test assembly is loaded as a
 * plugin.
 */
using System.Management.Automation;
using BriteNor.BCOP.Models;
using BriteNor.BCOP.Services.EventLogCollectors;
using BriteNor.BCOP.Services.Extensions;
using BriteNor.BCOP.Services.Jobs;
using BriteNor.BCOP.Services.Plugins;
using BriteNor.BCOP.Services.Powershell;
using Microsoft.Extensions.Logging.Abstractions;

namespace BCOP.Tests;

public class ServicesTests
{
    [Fact]
    public void JobApiVersionAttribute_adds_the_minimal_major_and_rejects_lower_majors()
    {
        // The minimal version's major is added, duplicates are dropped and the list is sorted: 7.1
        // with 9, 8, 9 gives 7, 8, 9.
        Assert.Equal([7, 8, 9], new JobApiVersionAttribute("7.1", [9, 8, 9]).SupportedMajorVersions.ToArray());
        Assert.Equal([7, 8, 9], new JobApiVersionAttribute("7.1", "9,8,9").SupportedMajorVersions.ToArray());
        Assert.Equal([7], new JobApiVersionAttribute("7.1").SupportedMajorVersions.ToArray());

        // A supported major below the minimal one is rejected, in array and string form alike.
        Assert.Throws<ArgumentException>(() => new JobApiVersionAttribute("7.1", [6]));
        Assert.Throws<ArgumentException>(() => new JobApiVersionAttribute("7.1", "6"));
        // A trailing comma leaves an empty item, which also fails.
        Assert.Throws<ArgumentException>(() => new JobApiVersionAttribute("7.1", "8,"));
    }

    [Fact]
    public void JobExecutorLoader_names_job_types_and_keeps_executors_of_this_job_API_only()
    {
        // The test assembly is loaded as the plugin "Testing", so its executor classes are
        // scanned.
        var plugin = new EnabledPluginInfo("Testing", "1.0", new Version(8, 0), "", "") { Assembly = typeof(ServicesTests).Assembly };

        var executors = new JobExecutorLoader(NullLogger<JobExecutorLoader>.Instance, new FixedPluginLoader([plugin])).LoadExecutors();

        // Built-in types keep bare names, while plugin executors get the plugin name, a dot and
        // the class name without "Executor". Of the test classes only SupportedLaterExecutor is
        // kept; the others declare a newer minor, another major or no attribute, or are abstract.
        Assert.Equal(
            ["ChangeServiceState", "GenerateSystemReport", "Testing.SupportedLater", "TriggerRescan", "UpdateAgent", "UpdateApps", "UpdateLicense"],
            executors.Keys.Select(jobType => jobType.ToString()).Order());
        Assert.Equal(typeof(SupportedLaterExecutor), executors[(JobType)"Testing.SupportedLater"]);
    }

    [Theory]
    [InlineData("24.0.20409.0", "Current")]
    [InlineData("25.1.1.0", "Current")]
    [InlineData("24.0.20408.9", "Bridge")]
    [InlineData("24.0.0.0", "Bridge")]
    [InlineData("23.5.1.0", "Hybrid")]
    [InlineData("22.0.0.0", "Hybrid")]
    [InlineData("21.9.9.9", "NetFramework")]
    public void RunnerStrategy_is_chosen_by_platform_version_thresholds(string platformVersion, string strategy)
    {
        var expected = strategy switch
        {
            "Current" => RunnerStrategy.CurrentStrategy,
            "Bridge" => RunnerStrategy.BridgeStrategy,
            "Hybrid" => RunnerStrategy.HybridStrategy,
            _ => RunnerStrategy.NetFrameworkStrategy,
        };
        // Same instance, so each strategy is one shared object. From 24.0.20409 up is Current, the
        // rest of 24 is Bridge, 22 and 23 are Hybrid, and anything earlier is NetFramework.
        Assert.Same(expected, RunnerStrategy.GetForPlatformVersion(Version.Parse(platformVersion)));
    }

    [Fact]
    public void PowerShell_errors_are_classified_by_their_message()
    {
        // The expiry message counts only when it ends the text: the same words followed by more do
        // not.
        Assert.True(new Exception("your program license has expired.").IsLicenseIssueException());
        // The corrupt-file message may be followed by details.
        Assert.True(new Exception("The license file is corrupt. Details follow").IsLicenseIssueException());
        Assert.False(new Exception("Your program license has expired. Really.").IsLicenseIssueException());
        Assert.True(new Exception("Server Instance 'BC' is not running.").IsInstanceNotRunningException());
        Assert.True(new Exception("Service request failed.\r\nStatus: 404 (Not Found) ...").IsApiOperationFailedException());
        Assert.True(new Exception("Out of memory while scanning").IsOutOfMemoryException());

        Assert.True(new Exception("The term 'Get-NAVTenant' is not recognized as the name of a cmdlet, function, script file, or operable program.").IsPowershellSessionIssue());
        var noSession = new Exception("No valid sessions were specified.  Ensure you provide valid sessions that are in the Opened state and are available to run commands.");
        // A session error inside InstanceScanStepException counts, but inside a plain wrapping
        // exception it does not.
        Assert.True(new InstanceScanStepException(noSession, "tenants").IsPowershellSessionIssue());
        Assert.False(new Exception("wrapped", noSession).IsPowershellSessionIssue());

        // The real message sits between ANSI color codes, surrounded by other output.
        var bridged = new Exception("noise \u001b[31;1mReal error\u001b[0m ");
        Assert.Equal("Real error", bridged.UnwrapBuggedBridgeOutput().Message);
        // The unwrapped exception keeps the original as its inner exception.
        Assert.Same(bridged, bridged.UnwrapBuggedBridgeOutput().InnerException);
    }

    [Fact]
    public void PSObject_properties_are_read_without_conversion_except_guids_and_enums()
    {
        var psobject = new PSObject();
        psobject.Properties.Add(new PSNoteProperty("Id", "0f8fad5b-d9cb-469f-a165-70867728950e"));
        psobject.Properties.Add(new PSNoteProperty("Installed", "True"));
        psobject.Properties.Add(new PSNoteProperty("Synced", true));
        psobject.Properties.Add(new PSNoteProperty("State", "Operational"));
        psobject.Properties.Add(new PSNoteProperty("Version", new Version(1, 2)));

        Assert.Equal(Guid.Parse("0f8fad5b-d9cb-469f-a165-70867728950e"), psobject.GetGuidProperty("Id"));
        // No conversion takes place: the string "True" is not a bool, so the result is null.
        Assert.Null(psobject.GetBoolProperty("Installed"));
        Assert.True(psobject.GetBoolPropertyOrDefault("Synced"));
        // Enums are parsed from their name, and a missing property gives the default.
        Assert.Equal(NavTenantState.Operational, psobject.GetParsedEnumPropertyOrDefault("State", NavTenantState.Unknown));
        Assert.Equal(NavTenantState.Unknown, psobject.GetParsedEnumPropertyOrDefault("Missing", NavTenantState.Unknown));
        Assert.Equal(new Version(1, 2), psobject.GetTypedProperty<Version>("Version"));
        // A Version asked for as string gives null rather than its text.
        Assert.Null(psobject.GetTypedProperty<string>("Version"));
        Assert.Equal("none", psobject.GetStringPropertyOrDefault("Missing", "none"));
    }

    [Fact]
    public void ActiveAgentJob_reads_its_instructions_and_works_in_its_own_folder()
    {
        var job = new ActiveAgentJob(new AgentJob { JobIdentifier = "42", Type = (JobType)"UpdateApps", Instructions = """{"actions":[{"machine":"M","action":"Restart"}]}""" });

        // Property names match in camelCase, and the enum is read from its name.
        var instructions = job.GetInstructions<ChangeServiceStateExecutor.ChangeInstructions>();

        Assert.Equal(ChangeServiceStateExecutor.ServiceAction.Restart, instructions.Actions.Single().Action);
        // The work folder is _work, then the job type, then "job_" plus the job identifier.
        Assert.EndsWith(Path.Combine("_work", "UpdateApps", "job_42"), job.JobWorkDirectory);
        Assert.Equal(Path.Combine(job.JobWorkDirectory, "PSTranscript.txt"), job.LocalPowershellTranscriptPath);
        // Instructions of "null" still give an instance, while whitespace fails with Exception.
        Assert.NotNull(new ActiveAgentJob(new AgentJob { Instructions = "null" }).GetInstructions<ChangeServiceStateExecutor.ChangeInstructions>());
        Assert.Throws<Exception>(() => new ActiveAgentJob(new AgentJob { Instructions = " " }).GetInstructions<ChangeServiceStateExecutor.ChangeInstructions>());
    }

    [Fact]
    public void A_long_running_query_event_splits_into_details_and_a_repeated_common_key_is_appended()
    {
        var eventDetails = new Dictionary<string, string>();
        var lrqDetails = new Dictionary<string, string>();
        // Lines with a colon become event details, and the indented Statement line goes to the
        // query details. The "Message" line has no colon and gives the message text, and Category
        // appears twice.
        const string EventMessage = "Server instance: BC\r\nCategory: Sql\r\nMessage Long running SQL statement\r\n  Statement: SELECT 1\r\nCategory: Query";

        var message = new LongRunningQueriesCollector(NullLogger<LongRunningQueriesCollector>.Instance).ProcessEventMessage(EventMessage, eventDetails, lrqDetails);

        Assert.Equal("Long running SQL statement", message);
        // The repeated Category values are joined with a newline.
        Assert.Equal(("BC", "Sql\nQuery"), (eventDetails["Server instance"], eventDetails["Category"]));
        Assert.Equal("SELECT 1", lrqDetails["Statement"]);
    }
}

/// <summary>
/// Minimal version 6.0, plus major 7.
/// </summary>
[JobApiVersion("6.0", [7])]
public class SupportedLaterExecutor : IJobExecutor
{
    /// <summary>
    /// Returns an empty result; the loader test only needs the type.
    /// </summary>
    public Task<string> Execute(IEnumerable<string> jobFiles, Action<string> progressUpdateCallback, CancellationToken cancellationToken) => Task.FromResult("");
}

/// <summary>
/// Left out by the loader test for declaring minor 7.2.
/// </summary>
[JobApiVersion("7.2")]
public class TooNewMinorExecutor : SupportedLaterExecutor;

/// <summary>
/// Left out by the loader test because it declares only major 8.
/// </summary>
[JobApiVersion("8.0")]
public class OtherMajorExecutor : SupportedLaterExecutor;

/// <summary>
/// Abstract, so it is never listed as an executor.
/// </summary>
public abstract class AbstractExecutor : IJobExecutor
{
    public abstract Task<string> Execute(IEnumerable<string> jobFiles, Action<string> progressUpdateCallback, CancellationToken cancellationToken);
}

/// <summary>
/// Has no JobApiVersion attribute and is not listed.
/// </summary>
public class UndeclaredExecutor : AbstractExecutor
{
    public override Task<string> Execute(IEnumerable<string> jobFiles, Action<string> progressUpdateCallback, CancellationToken cancellationToken) => Task.FromResult("");
}
