/*
 * Finds a server instance by name, with a flag for falling back to a search, and runs cancellable
 * scans over all instances or only the named ones.
 */
using System.Threading;
using System.Threading.Tasks;

using BriteNor.BCOP.Models;

namespace BriteNor.BCOP.Services.Scanners
{
    public interface IServerInstanceScanner
    {
        ServerInstance GetServerInstance (string instanceName, bool fallbackToSearchOnNoScan = false);
        Task<ServerInstanceScan> RunServiceInstanceScan (CancellationToken cancellationToken);
        Task<ServerInstanceScan> RunServiceInstanceScan (string[] relevantServerInstances, CancellationToken cancellationToken);
    }
}
