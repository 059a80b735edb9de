using System;
using System.Reflection;
using System.Runtime.Loader;

namespace BriteNor.BCOP.Services.Plugins;

/// <summary>
/// Loads one plugin into its own load context so that its dependencies resolve from the plugin's
/// folder.
/// </summary>
internal class PluginAssembly
{
    public PluginAssembly(string assemblyPath)
    {
        this.LoadContext = new PluginLoadContext(assemblyPath);
        // The assembly is requested by the file name without its extension, so the file name must
        // match the assembly name for Load to resolve it.
        this.Assembly = LoadContext.LoadFromAssemblyName(new AssemblyName(System.IO.Path.GetFileNameWithoutExtension(assemblyPath)));
    }

    public Assembly Assembly { get; init; }
    public PluginLoadContext LoadContext { get; init; }
}

internal partial class PluginLoadContext : AssemblyLoadContext
{
    private readonly AssemblyDependencyResolver resolver;

    /// <summary>
    /// Resolves the plugin's dependencies through the .deps.json beside the plugin at
    /// <paramref name="pluginPath"/>, or from the plugin's folder when it has none.
    /// </summary>
    public PluginLoadContext(string pluginPath)
    {
        this.resolver = new AssemblyDependencyResolver(pluginPath);
    }

    /// <summary>
    /// Returning null hands the request to the default context, so the host's copy is used.
    /// </summary>
    protected override Assembly? Load(AssemblyName assemblyName)
    {
        var assemblyPath = this.resolver.ResolveAssemblyToPath(assemblyName);
        if (assemblyPath is null)
            return null;

        // Let the host do the loading of the shared logging abstractions
        if (assemblyName.Name == "Microsoft.Extensions.Logging.Abstractions")
            return null;

        return LoadFromAssemblyPath(assemblyPath);
    }

    /// <summary>
    /// Returning IntPtr.Zero falls back to the default native library search.
    /// </summary>
    protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
    {
        var libraryPath = this.resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
        if (libraryPath is null)
            return IntPtr.Zero;

        return LoadUnmanagedDllFromPath(libraryPath);
    }

}
