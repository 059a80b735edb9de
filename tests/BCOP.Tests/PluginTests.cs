/*
 * Tests plugin handling at two levels. A full agent run loads plugins from its Plugins folder,
 * registers them and runs a plugin job. Direct calls sort one assembly into enabled, disabled,
 * unknown or obsolete and find its scanner extensions. The direct tests load built test plugin
 * assemblies and pass them in through FixedPluginLoader, so no plugin folder is scanned.
 */
using System.Reflection;
using BriteNor.BCOP.Services.Configuration;
using BriteNor.BCOP.Services.Plugins;
using BriteNor.BCOP.Services.Scanners;
using Microsoft.Extensions.Logging.Abstractions;

namespace BCOP.Tests;

/// <summary>
/// Plugins loaded by the agent program from its Plugins folder.
/// </summary>
public class PluginAgentTests
{
    [Fact]
    public async Task Enabled_plugins_load_register_and_run_their_jobs_through_plugin_requests()
    {
        // The single job's type names the plugin, then the operation.
        using var run = new AgentRun("""[ { "agentTaskId": 31, "type": "Sample.Echo", "instructions": "ping" } ]""");
        run.AddPlugin("tests/TestPlugin", "Sample.plugin.dll", "Sample");
        // Two builds with the same plugin name are installed side by side, and only one of them is
        // loaded.
        run.AddPlugin("tests/TestPluginV2", "Sample.plugin.dll", "Sample-v2");
        run.AddPlugin("tests/TestPluginNewer", "Newer.plugin.dll", "Newer");
        run.Settings["Plugins__Enabled__0"] = "Sample";
        run.Settings["Plugins__Enabled__1"] = "Newer";
        // "Absent" has no plugin folder and should be reported as missing.
        run.Settings["Plugins__Enabled__2"] = "Absent";

        run.Start();
        // The job runs inside the agent process, so the test waits for its completion report
        // before stopping.
        await run.WaitUntil(() => run.Reports("AgentServices_MarkJobCompleted").Any(), "the plugin job's completion");
        Assert.Equal(0, await run.StopAsync());

        // Of the two Sample builds, the 2.0.0 one is loaded.
        Assert.Contains("Plugin loaded: Sample v2.0.0", run.Output);
        var registration = run.Reports("AgentServices_RegisterAgent").Single().Body["additionalInfo"]!;
        Assert.Contains("Sample.Echo", registration["features"]!.GetValue<string>().Split(','));
        Assert.Equal("2.0.0", (string?)registration["enabledPlugins"]!.AsArray().Single()!["version"]);
        // Newer is enabled but reported as obsolete rather than loaded.
        Assert.Equal("Newer", (string?)registration["obsoletePlugins"]!.AsArray().Single()!["name"]);
        Assert.Equal("Absent", (string?)registration["missingPlugins"]!.AsArray().Single());

        var pluginRequest = run.Reports("AgentServices_DoPluginRequest").Single().Body;
        // The job reaches the server as a plugin request carrying the plugin name, the operation
        // and the instructions as payload text.
        Assert.Equal(("Sample", "Echo", "ping"), ((string?)pluginRequest["pluginName"], (string?)pluginRequest["operationName"], (string?)pluginRequest["payload"]!["text"]));
        var completion = run.Reports("AgentServices_MarkJobCompleted").Single().Body["jobInformation"]!;
        Assert.Equal("Success", (string?)completion["resultType"]);
        Assert.Equal("Server answered: ping", (string?)completion["message"]);
    }
}

/// <summary>
/// The rules by which plugin assemblies are sorted and searched.
/// </summary>
public class PluginRulesTests
{
    /// <summary>
    /// Loads a plugin file from the build output of the given test project.
    /// </summary>
    private static Assembly LoadPlugin(string projectFolder, string pluginFile)
        => Assembly.LoadFile(Path.Combine(AgentRun.BuildOutput(projectFolder), pluginFile));

    private static PluginInfo Sort(Assembly plugin, string[]? enabled = null, string[]? disabled = null)
        => PluginInfo.FromAssembly(plugin, new PluginOptions { Enabled = enabled, Disabled = disabled }, NullLogger.Instance);

    [Fact]
    public void Plugins_are_enabled_disabled_unknown_or_obsolete_by_the_settings_and_their_API()
    {
        var sample = LoadPlugin("tests/TestPlugin", "Sample.plugin.dll");

        // Enabled names match regardless of case and win over a disabled entry with the same name.
        var enabled = Assert.IsType<EnabledPluginInfo>(Sort(sample, enabled: ["SAMPLE"], disabled: ["Sample"]));
        Assert.Same(sample, enabled.Assembly);
        Assert.Equal(("Sample", "1.0.0", "BriteNor", new Version(8, 0)), (enabled.Name, enabled.Version, enabled.Publisher, enabled.MinimalPluginApiVersion));

        // Named only in Disabled, the plugin is disabled but not obsolete.
        Assert.False(Assert.IsType<DisabledPluginInfo>(Sort(sample, disabled: ["sample"])).IsObsolete);
        // An Enabled list that lacks this plugin makes it unknown.
        Assert.IsType<UnknownPluginInfo>(Sort(sample, enabled: ["Other"]));
        // A plugin that needs a newer plugin API is disabled and obsolete even when enabled.
        Assert.True(Assert.IsType<DisabledPluginInfo>(Sort(LoadPlugin("tests/TestPluginNewer", "Newer.plugin.dll"), enabled: ["Newer"])).IsObsolete);
        // An assembly that is not a plugin yields null.
        Assert.Null(Sort(typeof(PluginRulesTests).Assembly, enabled: ["BCOP.Tests"]));
    }

    [Fact]
    public void ScannerExtensionLoader_finds_the_scanner_extensions_of_loaded_plugins()
    {
        var plugin = (EnabledPluginInfo)Sort(LoadPlugin("tests/TestPlugin", "Sample.plugin.dll"), enabled: ["Sample"]);

        // The loader sees only the plugins FixedPluginLoader returns.
        var extensions = new ScannerExtensionLoader(NullLogger<ScannerExtensionLoader>.Instance, new FixedPluginLoader([plugin])).GetScannerExtensions();

        var extension = Assert.Single(extensions);
        Assert.Equal("Sample.Sample", extension.FullName);
        Assert.Equal("SampleScannerExtension", extension.ScannerExtension.GetType().Name);
    }
}

/// <summary>
/// A plugin loader that hands out the plugins a test gives it.
/// </summary>
internal class FixedPluginLoader(EnabledPluginInfo[] plugins) : IPluginLoader
{
    public EnabledPluginInfo[] LoadedPlugins => plugins;
    public PluginInfo[] ObsoletePlugins => [];
    public string[] MissingPlugins => [];
    /// <summary>
    /// There is nothing to load, because the plugin list is fixed at construction.
    /// </summary>
    public void LoadPlugins() { }
}
