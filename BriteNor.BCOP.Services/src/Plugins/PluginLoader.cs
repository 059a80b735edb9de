/*
 * Finds plugin and tool assemblies beside the executable and in the current directory, lets
 * PluginInfo classify each against the configured options, and sorts them into loaded, obsolete
 * and not-loaded sets. LoadPlugins fills all three together and is called by the public getters on
 * first access; Initialized is set only after every array is assigned. When loaded plugins share a
 * name, only the highest version stays loaded.
 */
using BriteNor.BCOP.Services.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace BriteNor.BCOP.Services.Plugins;

public class PluginLoader : IPluginLoader
{
    private ILogger<PluginLoader> logger;
    private readonly PluginOptions pluginOptions;

    public PluginLoader(ILogger<PluginLoader> logger, IOptions<PluginOptions> pluginOptions)
    {
        this.logger = logger;
        this.pluginOptions = pluginOptions.Value;
    }

    /// <summary>
    /// These attributes tell the compiler the three arrays are non-null once this is true, which
    /// lets the getters return them without null checks.
    /// </summary>
    [MemberNotNullWhen(true, nameof(loadedPlugins), nameof(obsoletePlugins), nameof(notLoadedPlugins))]
    public bool Initialized { [MemberNotNullWhen(true, nameof(loadedPlugins), nameof(obsoletePlugins), nameof(notLoadedPlugins))] get; [MemberNotNullWhen(true, nameof(loadedPlugins), nameof(obsoletePlugins), nameof(notLoadedPlugins))] private set; }

    private EnabledPluginInfo[]? loadedPlugins;
    public EnabledPluginInfo[] LoadedPlugins
    {
        get
        {
            if (!Initialized)
            {
                LoadPlugins();
            }

            return loadedPlugins;
        }
    }

    private PluginInfo[]? obsoletePlugins;
    public PluginInfo[] ObsoletePlugins
    {
        get
        {
            if (!Initialized)
            {
                LoadPlugins();
            }

            return obsoletePlugins;
        }
    }

    private PluginInfo[]? notLoadedPlugins;

    public string[] MissingPlugins
    {
        get
        {
            if (!Initialized)
            {
                LoadPlugins();
            }

            if (this.pluginOptions.Enabled is null)
            {
                return [];
            }

            // Returns configured names that match, case-insensitively, neither a loaded nor an
            // obsolete plugin; for example Enabled [A, B] with A loaded and B classified as not
            // loaded gives [B].
            return this.pluginOptions.Enabled.Where(pluginName => !this.loadedPlugins.Select(plugin => plugin.Name).Contains(pluginName, StringComparer.InvariantCultureIgnoreCase)
                                                               && !this.obsoletePlugins.Select(plugin => plugin.Name).Contains(pluginName, StringComparer.InvariantCultureIgnoreCase)).ToArray();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [MemberNotNull(nameof(loadedPlugins), nameof(obsoletePlugins), nameof(notLoadedPlugins))]
    public void LoadPlugins()
    {
        List<PluginAssembly> pluginAssemblies = [];
        foreach (var path in GetCandidatePluginAssemblies())
        {
            try
            {
                // A file that fails to load is logged at debug level and skipped, so one bad file
                // does not stop the rest.
                var pluginAssembly = new PluginAssembly(path);
                pluginAssemblies.Add(pluginAssembly);
            }
            catch (Exception e)
            {
                this.logger.LogDebug("Unable to load pluginAssembly in {Path}: {ExceptionMessage}", path, e.Message);
            }
        }

        List<EnabledPluginInfo> loaded = [];
        List<PluginInfo> obsolete = [];
        List<PluginInfo> notLoaded = [];

        // Distinct relies on PluginAssembly's equality to drop repeats; an assembly whose
        // FromAssembly call throws ends up with a null plugin and is left out of every set.
        pluginAssemblies.Distinct().ToList().ForEach(pluginAssembly =>
        {
            var assemblyName = pluginAssembly.Assembly.GetName().Name ?? "";
            PluginInfo? plugin;

            try
            {
                plugin = PluginInfo.FromAssembly(pluginAssembly.Assembly, this.pluginOptions, this.logger);
            }
            catch (Exception e)
            {
                logger.LogWarning("Errors while getting plugin details from pluginAssembly {Assembly}: {ExceptionMessage}", assemblyName, e.Message);
                plugin = null;
            }

            if (plugin is not null)
            {
                if (plugin is EnabledPluginInfo enabledPlugin)
                {
                    loaded.Add(enabledPlugin);
                    logger.LogInformation("Plugin loaded: {Plugin}", plugin);
                }
                else
                {
                    if (plugin.IsObsolete)
                    {
                        obsolete.Add(plugin);
                    }
                    else
                    {
                        notLoaded.Add(plugin);
                    }
                }
            }
        });

        // Runs before the arrays are published, so a disabled duplicate appears only among the
        // not-loaded plugins.
        DisableOlderVersionsOfDuplicatePlugins(loaded, notLoaded);

        loadedPlugins = [.. loaded];
        obsoletePlugins = [.. obsolete];
        notLoadedPlugins = [.. notLoaded];
        Initialized = true;
    }

    private void DisableOlderVersionsOfDuplicatePlugins(List<EnabledPluginInfo> loaded, List<PluginInfo> notLoaded)
    {
        // Grouping uses the Name as-is, so names differing only in case are not duplicates here.
        // GroupBy reads all of loaded before yielding a group, so removing from loaded inside the
        // loop does not disturb the enumeration.
        foreach (var pluginGroup in loaded.GroupBy(plugin => plugin.Name).Where(group => group.Count() > 1))
        {
            // Example: versions 1.2 and 2.0 of one plugin keep 2.0 loaded and move 1.2 to
            // notLoaded with a warning.
            var versionWinner = pluginGroup.MaxBy(plugin => plugin.Version);

            foreach (var pluginToDisable in pluginGroup)
            {
                if (pluginToDisable != versionWinner)
                {
                    logger.LogWarning("Multiple versions of plugin detected: {PluginName}. Version {ActiveVersion} stays active. Version {DisabledVersion} has been disabled.", pluginToDisable.Name, versionWinner.Version, pluginToDisable.Version);
                    loaded.Remove(pluginToDisable);
                    notLoaded.Add(pluginToDisable);
                }
            }
        }
    }

    private static string[] GetCandidatePluginAssemblies()
    {
        List<string> candidateLocations = [];
        List<string> paths = [];

        // ensure both the executable's folder and current directory are checked for plugins, without duplicates (case when they are the same as current directory)
        paths.AddRange([Directory.GetParent(Environment.ProcessPath ?? Environment.CurrentDirectory)?.FullName ?? Environment.CurrentDirectory, Environment.CurrentDirectory]);
        paths = paths.Distinct().ToList();
        foreach (var path in paths)
        {
            var pluginsWorkDirPath = Path.Combine(path, "Plugins");
            // *.plugin.dll files are searched recursively under a Plugins subfolder, while
            // *.tool.dll files come only from the folder itself.
            if (Directory.Exists(pluginsWorkDirPath))
            {
                foreach (var filter in new[] { "*.plugin.dll" })
                {
                    candidateLocations.AddRange(Directory.GetFiles(pluginsWorkDirPath, filter, SearchOption.AllDirectories));
                }
            }

            foreach (var filter in new[] { "*.tool.dll" })
            {
                candidateLocations.AddRange(Directory.GetFiles(path, filter));
            }
        }

        // The same file reached through both folders is listed once, compared as case-sensitive
        // strings.
        return candidateLocations.Distinct().ToArray();
    }
}
