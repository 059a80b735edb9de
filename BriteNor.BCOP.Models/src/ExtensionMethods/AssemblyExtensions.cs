using System.Reflection;
using System.Text.RegularExpressions;

namespace BriteNor.BCOP.Models.ExtensionMethods;

public static partial class AssemblyExtensions
{
    /// <summary>
    /// Strips an optional "BriteNor." and "BCOP." prefix and a trailing "plugin" or "tool". Example:
    /// BriteNor.BCOP.Jobs.Plugin gives Jobs only when the case matches, since matching is
    /// case-sensitive.
    /// </summary>
    [GeneratedRegex(@"^(BriteNor\.)?(BCOP\.)?(?<minimalName>.*?)(\.?(plugin|tool)?)$")]
    private static partial Regex GetPluginNameCleanupRegex();

    static readonly Regex PluginNameCleanup = GetPluginNameCleanupRegex();

    public static string GetPluginName(this Assembly assembly)
    {
        // Falls back to the file name when the assembly name is null.
        var name = assembly.GetName().Name ?? Path.GetFileNameWithoutExtension(assembly.Location);
        return PluginNameCleanup.Replace(name, "${minimalName}");
    }
}
