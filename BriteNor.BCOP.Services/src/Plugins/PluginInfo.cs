/*
 * Builds a descriptive record for a loaded plugin assembly and sorts it into an enabled, disabled
 * or unknown entry. FromAssembly reads the name, version and publisher. If the informational
 * version can't be read, it falls back to the assembly version. It then takes the first
 * PluginAttribute, and an assembly without one yields null. A name in the enabled list becomes an
 * EnabledPluginInfo carrying the assembly only when its API version fits; otherwise it becomes an
 * obsolete DisabledPluginInfo. A name in the disabled list becomes disabled, and any other name
 * becomes unknown. Names are matched ignoring case.
 */
using BriteNor.BCOP.Models;
using BriteNor.BCOP.Models.ExtensionMethods;
using BriteNor.BCOP.Services.Configuration;
using BriteNor.BCOP.Plugins;
using BriteNor.Reflection;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Reflection;

namespace BriteNor.BCOP.Services.Plugins;

public abstract class PluginInfo : IPlugin
{
    public string Name { get; init; }
    public string Version { get; init; }
    /// <summary>
    /// Taken from the plugin attribute's minimal API version, not from the running API.
    /// </summary>
    public Version MinimalPluginApiVersion { get; init; }
    public string Description { get; init; }
    public string Publisher { get; init; }

    /// <summary>
    /// Set only by FromAssembly, on disabled entries refused because of an API version mismatch.
    /// </summary>
    public bool IsObsolete { get; init; }

    protected PluginInfo(string name, string version, Version minimalPluginVersion, string description, string publisher)
    {
        this.Name = name;
        this.Version = version;
        this.MinimalPluginApiVersion = minimalPluginVersion;
        this.Description = description;
        this.Publisher = publisher;
    }

    public static PluginInfo FromAssembly(Assembly assembly, PluginOptions pluginOptions, ILogger logger)
    {
        // Compared below both against the attribute's full minimum and against its major part.
        var currentPluginApiVersion = System.Version.Parse(PluginAPI.VERSION);

        var name = assembly.GetPluginName();

        string version;
        // Starts empty so the fallback path still passes a non-null publisher to the constructors.
        string company = string.Empty;
        try
        {
            var assemblyInformation = new AssemblyQuickInfo(assembly);
            version = assemblyInformation.InfoVersion;
            company = assemblyInformation.Company;
        }
        catch
        {
            logger.LogDebug("Unable to get InfoVersion from plugin {Plugin}", name);
            // Falls back to the assembly's own version, or to an empty string when that has none.
            version = assembly.GetName().Version?.ToString() ?? string.Empty;
        }

        var attributes = assembly.GetCustomAttributes(typeof(PluginAttribute), inherit: false).Cast<PluginAttribute>();
        // Assemblies without the attribute are not treated as plugins and give null, so callers
        // must check the result.
        if (!attributes.Any())
            return null!;

        var attribute = attributes.First();

        var description = attribute?.Description;

        // The enabled list is checked first, so a name in both lists counts as enabled.
        if (pluginOptions.Enabled is not null && pluginOptions.Enabled.Contains(name, StringComparer.InvariantCultureIgnoreCase))
        {
            // Example: a plugin that needs 2.1 against a current 2.0 is too new and is refused.
            if (attribute?.MinimalApiVersion > currentPluginApiVersion)
            {
                logger.LogWarning("Plugin {Plugin} needs minimal plugin API version {MinimalApiVersion}, but current version is {ActualApiVersion}", name, attribute.MinimalApiVersion, currentPluginApiVersion);
                return new DisabledPluginInfo(name, version, attribute.MinimalApiVersion, description, company)
                {
                    IsObsolete = true
                };
            }
            else if (attribute?.MinimalApiVersion.Major < currentPluginApiVersion.Major)
            {
                // Reached only when the minimum is not above the current version; a minimum of 1.5
                // against a current 2.0 is still refused, so only a matching major version with a
                // minimum no higher than the current one is enabled.
                logger.LogWarning("Plugin {Plugin} only works with plugin API major version {CompatibleMajorApiVersion}, but current version is {ActualApiVersion}", name, attribute.MinimalApiVersion.Major, currentPluginApiVersion);
                return new DisabledPluginInfo(name, version, attribute.MinimalApiVersion, description, company)
                {
                    IsObsolete = true
                };
            }
            else
            {
                // Only enabled entries hold the assembly, which the required init property forces
                // callers to supply.
                return new EnabledPluginInfo(name, version, attribute!.MinimalApiVersion, description, company)
                {
                    Assembly = assembly
                };
            }
        }
        else if (pluginOptions.Disabled is not null && pluginOptions.Disabled.Contains(name, StringComparer.InvariantCultureIgnoreCase))
        {
            return new DisabledPluginInfo(name, version, attribute!.MinimalApiVersion, description, company);
        }
        else
        {
            return new UnknownPluginInfo(name, version, attribute!.MinimalApiVersion, description, company);
        }
    }

    /// <summary>
    /// Gives, for example, "Foo v1.2.0 (Does things)", with an empty pair of parentheses when the
    /// description is null.
    /// </summary>
    public override string ToString() => $"{this.Name} v{this.Version} ({this.Description})";
}

public class EnabledPluginInfo : PluginInfo
{
    /// <summary>
    /// Required, so an enabled entry can't be built without the assembly it describes.
    /// </summary>
    public required Assembly Assembly { get; init; }

    protected internal EnabledPluginInfo(string name, string version, Version minimalPluginVersion, string description, string publisher) : base(name, version, minimalPluginVersion, description, publisher)
    {
    }
}

public class DisabledPluginInfo : PluginInfo
{
    protected internal DisabledPluginInfo(string name, string version, Version minimalPluginVersion, string description, string publisher) : base(name, version, minimalPluginVersion, description, publisher)
    {
    }
}

public class UnknownPluginInfo : PluginInfo
{
    protected internal UnknownPluginInfo(string name, string version, Version minimalPluginVersion, string description, string publisher) : base(name, version, minimalPluginVersion, description, publisher)
    {
    }
}
