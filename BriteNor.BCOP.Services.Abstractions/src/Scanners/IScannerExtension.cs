using System;
using System.Threading.Tasks;

using BriteNor.BCOP.Models;

namespace BriteNor.BCOP.Services.Scanners
{
    /// <summary>
    /// This provides an abstract interface for BCOP to have generic, pluggable scanners, one for each external platform/service.
    /// </summary>
    public interface IScannerExtension
    {
        /// <summary>
        /// The result is untyped, so callers cast it per platform; the shared log collects the
        /// scanner's entries.
        /// </summary>
        Task<Object> Execute (ServerInstanceService serverInstanceService, Powershell.IPowershellRunner runner, LogEntries logEntries);
    }
}
