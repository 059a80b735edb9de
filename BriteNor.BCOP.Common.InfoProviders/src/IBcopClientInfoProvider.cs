/*
 * Declares read-only identity, version and build-date details of the client application.
 */
namespace BriteNor.BCOP.Common.InfoProviders;

public interface IBcopClientInfoProvider
{
    // 
    // Client
    // 

    string Copyright { get; }
    string Name { get; }
    string Product { get; }
    string Version { get; }
    /// <summary>
    /// This is a typed version, kept alongside the string Version.
    /// </summary>
    Version AssemblyVersion { get; }
    string AssemblyLocation { get; }
    DateOnly LastCommit { get; }
}
