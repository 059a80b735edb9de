/*
 * Exercises the updater in two ways. The run test builds a temporary tree holding a copy of the
 * built updater, package sources and targets, and a shell script as the caller. It hands a
 * serialized UpdateDTO to the updater over a named pipe while holding a mutex of the same name,
 * then checks the copied files, the migrated settings, the log lines and the restart. The rules
 * tests call the settings migrations, SettingsMigrator, the JSON helpers and the DTO id fallbacks
 * directly.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using BriteNor.BCOP.Update;

namespace BCOP.Tests;

/// <summary>
/// The updater program, run as the agent's UpdateAgent job starts it.
/// </summary>
public class UpdaterRunTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every run gets its own temporary tree, which
    /// Dispose deletes.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("bcop-updater-").FullName;

    [Fact]
    public void Updater_copies_the_tasks_migrates_the_settings_and_restarts_the_caller()
    {
        var updaterDirectory = Path.Combine(root, "updater");
        // The updater runs from this copy, and its log is read from this directory at the end.
        AgentRun.CopyDirectory(AgentRun.BuildOutput("updater"), updaterDirectory);

        var agentSource = Directory.CreateDirectory(Path.Combine(root, ".update-bcopagent")).FullName;
        // These settings meet the guards of the BCOPAgent migrations, so after the run
        // AlternativeServer is gone and DeveloperTools is enabled.
        File.WriteAllText(Path.Combine(agentSource, "appsettings.json"),
            """{ "Connection": { "Server": "http://127.0.0.1:7048/BCOP", "AlternativeServer": "https://bcopagent.example/", "Username": "LV\\agent" } }""");
        Directory.CreateDirectory(Path.Combine(agentSource, "sub"));
        File.WriteAllText(Path.Combine(agentSource, "sub", "new.dll"), "new");
        var agentTarget = Directory.CreateDirectory(Path.Combine(root, "agent")).FullName;
        Directory.CreateDirectory(Path.Combine(agentTarget, "sub"));
        // The stale file must be overwritten with "new", while keep.txt, which is absent from the
        // source, must survive the copy.
        File.WriteAllText(Path.Combine(agentTarget, "sub", "new.dll"), "old");
        File.WriteAllText(Path.Combine(agentTarget, "keep.txt"), "kept");

        // Settings that would match a BCOPAgent migration stay as they are in another package.
        var pluginSource = Directory.CreateDirectory(Path.Combine(root, ".update-plugin")).FullName;
        const string pluginSettings = """{ "Connection": { "AlternativeServer": "https://bcopagent.example/" } }""";
        File.WriteAllText(Path.Combine(pluginSource, "appsettings.json"), pluginSettings);
        // This directory is not created here, so the updater must create it before it can copy
        // into it.
        var pluginTarget = Path.Combine(agentTarget, "Plugins", "Sample");

        var caller = Path.Combine(root, "caller.sh");
        File.WriteAllText(caller, "#!/bin/sh\necho restarted > restarted.txt\nsleep 2\n");
        // The Executable caller is started as a program, so the script needs its execute bit;
        // SetUnixFileMode ties this test to Unix.
        File.SetUnixFileMode(caller, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // The task with the missing source fails and is logged, yet the Sample task after it still
        // runs and the exit code stays 0.
        var dto = new UpdateDTO
        {
            JobIdentifier = "7",
            CallerType = CallerType.Executable,
            CallerName = caller,
            RestartApp = true,
            FileUpdateTasks =
            [
                new() { PackageIdentifier = "BCOPAgent", Description = "Agent", SourcePath = agentSource, TargetPath = agentTarget },
                new() { PackageIdentifier = "Missing", Description = "Missing package", SourcePath = Path.Combine(root, ".update-missing"), TargetPath = agentTarget },
                new() { PackageIdentifier = "Sample", Description = "Sample plugin", SourcePath = pluginSource, TargetPath = pluginTarget },
            ],
        };

        // The caller holds the mutex named like the pipe until it has handed over the DTO.
        var name = "bcop-update-test-" + Guid.NewGuid().ToString("N");
        using var mutex = new Mutex(true, name);
        // Only one instance is allowed and the stream only writes, since the updater only reads
        // the DTO.
        using var pipe = new NamedPipeServerStream(name, PipeDirection.Out, 1, PipeTransmissionMode.Byte);
        // The pipe name is the updater's only argument.
        using var updater = Process.Start(new ProcessStartInfo(Path.Combine(updaterDirectory, "updater"), name) { WorkingDirectory = root })!;
        // This waits without a timeout, so an updater that never connects hangs the test here.
        pipe.WaitForConnection();
        pipe.Write(JsonSerializer.SerializeToUtf8Bytes(dto));
        // Disposing closes the server end, so the reader reaches end of stream once every byte has
        // been sent, before the mutex is released.
        pipe.Dispose();
        mutex.ReleaseMutex();

        // Gives the updater up to 60 seconds to finish all three tasks and the restart.
        Assert.True(updater.WaitForExit(60_000));
        Assert.Equal(0, updater.ExitCode);

        Assert.Equal("new", File.ReadAllText(Path.Combine(agentTarget, "sub", "new.dll")));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(agentTarget, "keep.txt")));
        var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(agentTarget, "appsettings.json")))!;
        Assert.Null(settings["Connection"]!["AlternativeServer"]);
        Assert.Equal("DeveloperTools", (string?)settings["Plugins"]!["Enabled"]![0]);
        // Byte-for-byte equality shows that no migration touched a package other than BCOPAgent.
        Assert.Equal(pluginSettings, File.ReadAllText(Path.Combine(pluginTarget, "appsettings.json")));

        var log = File.ReadAllText(Path.Combine(updaterDirectory, "updater.log"));
        Assert.Contains("Running update job 7.", log);
        Assert.Contains("Update task failed. Error message: Could not find a part of the path", log);
        Assert.Contains("Update task \"Sample plugin\" finished: Update task finished. 1 files copied.", log);
        Assert.Contains("Caller restarted successfully after 0 retries.", log);
        // The restarted script runs apart from the updater, so its marker file is polled for up to
        // 10 seconds.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(root, "restarted.txt")), 10_000));
    }

    public void Dispose() => Directory.Delete(root, recursive: true);
}

/// <summary>
/// The rules the updater rests on: its settings migrations, the migrator and the DTO.
/// </summary>
public class UpdateRulesTests
{
    /// <summary>
    /// index selects a migration by position; a null migrated value means the guard must fail. Row
    /// 0 matches the host regardless of case, and row 2 acts on both "lv\" and "LV\" but not on a
    /// bare name or an already enabled plugin.
    /// </summary>
    [Theory]
    [InlineData(0, """{"Connection":{"AlternativeServer":"HTTPS://bcopagent.example/","Server":"s"}}""", """{"Connection":{"Server":"s"}}""")]
    [InlineData(0, """{"Connection":{"AlternativeServer":"https://other.example/"}}""", null)]
    [InlineData(1, """{"Connection":{"Server":"https://180midtier.example:7148/bcop_live_bcop_180_nup"}}""", """{"Connection":{"Server":"https://bcop.example:7148/BCOP_NUP"}}""")]
    [InlineData(1, """{"Connection":{"Server":"https://bcop.example:7148/BCOP_NUP"}}""", null)]
    [InlineData(2, """{"Connection":{"Username":"lv\\me"}}""", """{"Connection":{"Username":"lv\\me"},"Plugins":{"Enabled":["DeveloperTools"],"Disabled":[]}}""")]
    [InlineData(2, """{"Connection":{"Username":"LV\\me"},"Plugins":{"Enabled":["DeveloperTools"]}}""", null)]
    [InlineData(2, """{"Connection":{"Username":"me"}}""", null)]
    public void Each_migration_changes_the_settings_only_when_its_guard_holds(int index, string settings, string? migrated)
    {
        var migrator = new SettingsMigrator(JsonNode.Parse(settings)!.AsObject());

        var changed = migrator.RunMigration(Program.SettingsMigrations.ElementAt(index));

        // RunMigration must report true exactly when a change is expected.
        Assert.Equal(migrated is not null, changed);
        if (migrated is not null)
            Assert.Equal(migrated, migrator.Settings.ToJsonString());
    }

    [Fact]
    public void FilteredByPackage_picks_the_migrations_of_one_package_ignoring_case()
    {
        // All three migrations belong to BCOPAgent, and the lowercase query shows the match
        // ignores case.
        Assert.Equal(3, Program.SettingsMigrations.FilteredByPackage("bcopagent").Count());
        Assert.Empty(Program.SettingsMigrations.FilteredByPackage("Sample"));
    }

    [Fact]
    public void EnablePlugin_and_DisablePlugin_move_a_plugin_between_the_lists_and_report_changes()
    {
        // "A" appears twice in Disabled to show that every copy is removed.
        var migrator = new SettingsMigrator(JsonNode.Parse("""{"Plugins":{"Disabled":["A","B","A"]}}""")!.AsObject());

        Assert.True(migrator.EnablePlugin("A"));
        // Enabled did not exist, so it is created and placed after Disabled.
        Assert.Equal("""{"Plugins":{"Disabled":["B"],"Enabled":["A"]}}""", migrator.Settings.ToJsonString());
        Assert.False(migrator.EnablePlugin("A"));
        Assert.True(migrator.IsPluginEnabled("A"));

        Assert.True(migrator.DisablePlugin("A"));
        // Disabling appends "A" to the end of Disabled and leaves Enabled as an empty array.
        Assert.Equal("""{"Plugins":{"Disabled":["B","A"],"Enabled":[]}}""", migrator.Settings.ToJsonString());
        Assert.False(migrator.DisablePlugin("A"));
        Assert.True(migrator.IsPluginDisabled("A"));

        // Only string entries are matched; others are left in place.
        var mixed = JsonNode.Parse("""["A",1,{"x":"A"},"A"]""")!.AsArray();
        Assert.True(mixed.RemoveStringValue("A"));
        Assert.Equal("""[1,{"x":"A"}]""", mixed.ToJsonString());
    }

    [Fact]
    public void GetValueByJsonPath_returns_the_first_match_or_the_default()
    {
        var settings = JsonNode.Parse("""{"Connection":{"Server":"s","Port":7}}""")!.AsObject();

        Assert.Equal("s", settings.GetValueByJsonPath<string>("$.Connection.Server"));
        Assert.Equal(7, settings.GetValueByJsonPath<int>("$.Connection.Port"));
        // A number read as a string yields the default instead of throwing.
        Assert.Null(settings.GetValueByJsonPath<string>("$.Connection.Port"));
        Assert.Null(settings.GetValueByJsonPath<string>("$.Missing"));
        // Text that is not a path also yields the default.
        Assert.Null(settings.GetValueByJsonPath<string>("not a path"));
        // The migrator's non-generic overload returns an empty string where the generic one
        // returns null.
        Assert.Equal("", new SettingsMigrator(settings).GetValueByJsonPath("$.Missing"));
    }

    [Fact]
    public void UpdateDTO_ids_fall_back_to_the_job_identifier()
    {
        var legacy = new UpdateDTO { JobIdentifier = "12" };
        var current = new UpdateDTO { JobIdentifier = "12", AgentTaskId = 5, JobReferenceNo = 9 };

        // With only JobIdentifier "12" set, both ids parse it to 12.
        Assert.Equal((12, 12), (legacy.GetVersionIndependentAgentTaskId(), legacy.GetVersionIndependentJobReferenceNo()));
        Assert.Equal((5, 9), (current.GetVersionIndependentAgentTaskId(), current.GetVersionIndependentJobReferenceNo()));
        // Without a JobIdentifier the fallback parse throws FormatException.
        Assert.Throws<FormatException>(() => new UpdateDTO().GetVersionIndependentAgentTaskId());
    }
}
