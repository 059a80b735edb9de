using BriteNor.BCOP.Models;

namespace BriteNor.BCOP.Services.Scanners
{
    /// <summary>
    /// Pairs a scanner extension instance with the plugin it was found in and its short name.
    /// </summary>
    public class IndexedScannerExtension
    {
        public required IPlugin Plugin { get; init; }
        public required string ExtensionName { get; init; }
        public required IScannerExtension ScannerExtension { get; init; }

        /// <summary>
        /// Scanner Extension have a name in the form:
        /// [PluginName].[ExtensionName], e.g.
        /// MyPlugin.FileScannerExtension
        /// </summary>
        public string FullName => string.IsNullOrEmpty(ExtensionName)
            ? Plugin.Name
            : $"{Plugin.Name}.{ExtensionName}";
    }
}
