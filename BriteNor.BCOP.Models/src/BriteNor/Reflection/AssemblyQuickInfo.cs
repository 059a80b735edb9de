using System.Reflection;

namespace BriteNor.Reflection;

/// <summary>
/// Reads the identifying attributes of an assembly. A property whose attribute the assembly lacks
/// throws when read.
/// </summary>
public class AssemblyQuickInfo
{
    /// <summary>
    /// Reads the entry assembly.
    /// </summary>
    public AssemblyQuickInfo() : this(System.Reflection.Assembly.GetEntryAssembly())
    {
    }

    public AssemblyQuickInfo(Assembly? assembly)
    {
        Assembly = assembly ?? throw new ArgumentNullException(nameof(assembly));
    }

    public Assembly Assembly { get; }

    public string Name => Assembly.GetName().Name ?? "";

    public Version AssemblyVersion => Assembly.GetName().Version ?? new Version();

    public string InfoVersion => GetAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;

    public string Copyright => GetAttribute<AssemblyCopyrightAttribute>().Copyright;

    public string Product => GetAttribute<AssemblyProductAttribute>().Product;

    public string Company => GetAttribute<AssemblyCompanyAttribute>().Company;

    private T GetAttribute<T>() where T : Attribute
        => Assembly.GetCustomAttribute<T>() ?? throw new InvalidOperationException($"Assembly {Name} has no {typeof(T).Name}.");
}
