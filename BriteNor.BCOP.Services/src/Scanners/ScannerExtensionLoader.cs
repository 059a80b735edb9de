/*
 * Collects scanner extensions from the plugins the plugin loader has loaded. GetScannerExtensions
 * visits each loaded plugin once, after Distinct removes duplicates by their default equality, and
 * merges what GetScannerExtensionsInPlugin finds. That method scans the plugin's assembly by
 * reflection and creates a new instance of each concrete IScannerExtension type through Activator.
 * It wraps each instance in an IndexedScannerExtension with a shortened type name. Errors are
 * logged as warnings rather than thrown, so a faulty type or assembly yields fewer extensions.
 * Each call creates fresh instances; nothing is cached between calls.
 */
using BriteNor.BCOP.Services.Plugins;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace BriteNor.BCOP.Services.Scanners
{
    public class ScannerExtensionLoader : IScannerExtensionLoader
    {
        private readonly ILogger<ScannerExtensionLoader> _logger;
        private readonly IPluginLoader _pluginLoader;

        public ScannerExtensionLoader(ILogger<ScannerExtensionLoader> logger, IPluginLoader pluginLoader)
        {
            _logger = logger;
            _pluginLoader = pluginLoader;
        }

        public IndexedScannerExtension[] GetScannerExtensions()
        {
            List<IndexedScannerExtension> scannerExtensions = [];

            foreach (EnabledPluginInfo plugin in _pluginLoader.LoadedPlugins.Distinct())
            {
                scannerExtensions.AddRange(GetScannerExtensionsInPlugin(plugin));
            }

            return scannerExtensions.ToArray();
        }

        private IndexedScannerExtension[] GetScannerExtensionsInPlugin(EnabledPluginInfo plugin)
        {
            // A plugin without a loaded assembly adds nothing to the result.
            if (plugin.Assembly is null)
            {
                return [];
            }

            Assembly assembly = plugin.Assembly;
            var scannerExtensions = new List<IndexedScannerExtension>();
            try
            {
                // The fallback name only labels log messages.
                string assemblyName = assembly.GetName().Name ?? plugin.Name;
                // Any exception here, such as GetTypes failing on a type that cannot load, goes to
                // the outer catch, and the plugin then contributes no extensions at all.
                Type[] scannerExtensionTypes = assembly.GetTypes()
                    // Only look for types implementing the scanner extension interface
                    .Where(testType => testType.GetInterfaces().Contains(typeof(IScannerExtension)))
                    // Take only those types that are not abstract
                    .Where(testType => !testType.IsAbstract)
                    .ToArray();

                foreach (Type foundScannerExtensionType in scannerExtensionTypes)
                {
                    try
                    {
                        IScannerExtension scannerExtension = (IScannerExtension?)Activator.CreateInstance(foundScannerExtensionType) ?? throw new Exception("Unable to create scanner extension instance");
                        // Replace strips every occurrence, not only a suffix. For example,
                        // "FileScannerExtension" becomes "File" and "FooExtension" becomes "Foo".
                        // A type named exactly "ScannerExtension" gives an empty name, so FullName
                        // falls back to the plugin name alone.
                        var indexedExtension = new IndexedScannerExtension()
                        {
                            Plugin = plugin,
                            ExtensionName = foundScannerExtensionType.Name.Replace("ScannerExtension", "").Replace("Extension", ""),
                            ScannerExtension = scannerExtension
                        };
                        scannerExtensions.Add(indexedExtension);

                        _logger.LogDebug("[{AssemblyName}]: Scanner extension registered: {ExtensionFullName}", assemblyName, indexedExtension.FullName);

                    }
                    catch (Exception ex)
                    {
                        // A type that fails, for example one lacking a public parameterless
                        // constructor or whose constructor throws, is skipped, and the remaining
                        // types are still tried.
                        _logger.LogWarning(ex, "[{AssemblyName}]: {ErrorMessage}", assemblyName, ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {

                _logger.LogWarning("[{AssemblyName}]: {ErrorMessage}", assembly.FullName, ex.Message);
            }


            return scannerExtensions.ToArray();
        }
    }
}
