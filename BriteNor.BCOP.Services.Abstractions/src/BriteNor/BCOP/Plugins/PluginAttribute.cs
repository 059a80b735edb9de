using System;

namespace BriteNor.BCOP.Plugins
{
    /// <summary>
    /// The Plugin API version is used to verify that a plugin will work with the extension loading registry in BCOP, and should be modified
    /// whenever interaction between the agent and plugins needs to change. After releasing the agent with a given plugin API, the API shouldn't
    /// need to change for a while, but BCOP does include checking validation, and future alterations could break the existing api.
    /// </summary>
    [AttributeUsage (AttributeTargets.Assembly, AllowMultiple = false)]
    public class PluginAttribute : Attribute
    {
        /// <summary>
        /// Version.Parse throws on a malformed string, so a bad value fails as soon as the
        /// attribute is read through reflection.
        /// </summary>
        public PluginAttribute (string minimalApiVersion)
        {
            MinimalApiVersion = Version.Parse (minimalApiVersion);
            Description = string.Empty;
        }

        public Version MinimalApiVersion { get; init; }

        public string Description { get; init; }
    }

    public static class PluginAPI
    {
        /// <summary>
        /// This is the plugin API version, which is separate from JobAPI.VERSION.
        /// </summary>
        public const string VERSION = "8.0";
    }
}
