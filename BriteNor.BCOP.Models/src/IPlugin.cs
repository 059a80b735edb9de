/*
 * Plugin metadata; Version is plain text, while MinimalPluginApiVersion is a System.Version.
 */
namespace BriteNor.BCOP.Models;

public interface IPlugin
{
    string Name { get; }
    
    string Version { get; }
    
    Version MinimalPluginApiVersion { get; }

    string Publisher { get; }

    string Description { get; }
}
