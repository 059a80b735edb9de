/*
 * Declares a plugin loader that reports loaded, obsolete and missing plugins.
 */
namespace BriteNor.BCOP.Services.Plugins;


public interface IPluginLoader
{
    EnabledPluginInfo[] LoadedPlugins { get; }

    PluginInfo[] ObsoletePlugins { get; }

    string[] MissingPlugins { get; }

    void LoadPlugins();
}
