using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;

namespace BriteNor.BCOP.Update;

public delegate bool RelevancyChecker(SettingsMigrator migrator);
public delegate bool SettingsFileMigrationCode(SettingsMigrator migrator);

/// <summary>
/// Works on the given JsonObject in place; callers must serialize Settings themselves to persist
/// changes.
/// </summary>
public class SettingsMigrator(JsonObject settings)
{
    private JsonObject _rootNode = settings;

    public bool RunMigration(SettingsMigration migration)
    {
        if (!migration.ShouldRun(this))
        {
            return false;
        }

        // The return value reports whether settings changed.
        return migration.MigrationCode(this);
    }

    public JsonObject Settings => _rootNode;

    public T? GetValueByJsonPath<T>(string jsonPath)
    {
        return _rootNode.GetValueByJsonPath<T>(jsonPath);
    }

    public string GetValueByJsonPath(string jsonPath)
    {
        // Returns an empty string instead of null when the path does not resolve.
        return _rootNode.GetValueByJsonPath<string>(jsonPath) ?? "";
    }

    public bool GetOrCreateObjectProperty(string propertyName, [NotNullWhen(true)] out JsonObject? foundObject)
    {
        return _rootNode.GetOrCreateObject(propertyName, out foundObject);
    }

    public bool GetOrCreateArrayProperty(string propertyName, [NotNullWhen(true)] out JsonArray? foundArray)
    {
        return _rootNode.GetOrCreateArray(propertyName, out foundArray);
    }

    private bool GetOrCreatePluginsArray(string pluginType, [NotNullWhen(true)] out JsonArray? foundArray)
    {
        foundArray = null;

        if (!_rootNode.GetOrCreateObject("Plugins", out JsonObject? pluginsNode))
        {
            return false;
        }

        return pluginsNode.GetOrCreateArray(pluginType, out foundArray);
    }

    /// <summary>
    /// Even this query creates Plugins.Enabled when it is missing, so merely checking can change
    /// the settings.
    /// </summary>
    public bool IsPluginEnabled(string pluginName)
    {
        if (!GetOrCreatePluginsArray("Enabled", out JsonArray? enabledArray))
        {
            return false;
        }

        return enabledArray.ContainsStringValue(pluginName);
    }

    public bool IsPluginDisabled(string pluginName)
    {
        if (!GetOrCreatePluginsArray("Disabled", out JsonArray? disabledArray))
        {
            return false;
        }

        return disabledArray.ContainsStringValue(pluginName);
    }

    /// <summary>
    /// Adds the plugin to Plugins.Enabled and removes every copy from Plugins.Disabled, so it never
    /// stays in both. Returns true only if either array changed; newly created empty arrays do not
    /// count as a change.
    /// </summary>
    public bool EnablePlugin(string pluginName)
    {
        // If `Plugins` object does not exist, create it.
        if (!_rootNode.GetOrCreateObject("Plugins", out JsonObject? pluginsNode))
        {
            return false;
        }

        bool changedSettings = false;

        // If `Plugins.Enabled` array does not exist, create it.
        // If plugin is currently not enabled, add it to list.
        if (pluginsNode.GetOrCreateArray("Enabled", out JsonArray? enabledArray) && !enabledArray.ContainsStringValue(pluginName))
        {
            enabledArray.Add(pluginName);
            changedSettings = true;
        }

        // If `Plugins.Disabled` array does not exist, create it.
        // If new status == enabled, some plugin(s) are currently disabled, but not the one currently being modified,
        // make sure the modified plugin isn't contained anywhere.
        if (!pluginsNode.GetOrCreateArray("Disabled", out JsonArray? disabledArray))
        {
            return changedSettings;
        }

        // RemoveStringValue runs first so the removal happens even when the add already changed
        // the settings.
        return disabledArray.RemoveStringValue(pluginName) || changedSettings;
    }

    /// <summary>
    /// Mirror of EnablePlugin: adds to Plugins.Disabled and removes all copies from
    /// Plugins.Enabled.
    /// </summary>
    public bool DisablePlugin(string pluginName)
    {
        // If `Plugins` object does not exist, create it.
        if (!_rootNode.GetOrCreateObject("Plugins", out JsonObject? pluginsNode))
        {
            return false;
        }

        bool changedSettings = false;

        // If `Plugins.Disabled` array does not exist, create it.
        // If plugin is currently not disabled, add it to list.
        if (pluginsNode.GetOrCreateArray("Disabled", out JsonArray? disabledArray) && !disabledArray.ContainsStringValue(pluginName))
        {
            disabledArray.Add(pluginName);
            changedSettings = true;
        }

        // If `Plugins.Enabled` array does not exist, create it.
        // If new status == disabled, some plugin(s) are currently enabled, but not the one currently being modified,
        // make sure the modified plugin isn't contained anywhere.
        if (!pluginsNode.GetOrCreateArray("Enabled", out JsonArray? enabledArray))
        {
            return changedSettings;
        }

        // The removal is evaluated before the || so it is never short-circuited away.
        return enabledArray.RemoveStringValue(pluginName) || changedSettings;
    }
}
