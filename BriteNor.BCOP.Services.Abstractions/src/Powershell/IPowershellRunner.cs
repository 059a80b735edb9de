using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Threading.Tasks;

using BriteNor.BCOP.Models;

namespace BriteNor.BCOP.Services.Powershell
{
    public interface IPowershellRunner
    {
        /// <summary>
        /// Settable, so a runner from the pool can be given a fresh log for each use.
        /// </summary>
        LogEntries Log { get; set; }
        Task<PowershellResult> RunCommand (string scriptBlock);

        Version PlatformVersion { get; }

        string PlatformPath { get; }

        Task<PowershellResult> StartTranscript (string filename);
        Task<PowershellResult> StopTranscript ();
        Task<PowershellResult> SetWorkingDirectory (string newWorkingDirectory);

        /// <summary>
        /// Numeric code page, wrapped with the log entries from the query.
        /// </summary>
        Task<ValueWithLogEntries<int>> GetOEMCodePage();

        /// <summary>
        /// When set, the flag tells the implementation that management API services are disabled
        /// for this service.
        /// </summary>
        Task<ValueWithLogEntries<List<Tenant>>> GetTenants (ServerInstanceService service, bool managementApiServicesDisabled = false);

        Task<ValueWithLogEntries<LicenseInfo>> GetServerLicense (ServerInstanceService service);

        Task<ValueWithLogEntries<List<PublishedExtension>>> GetPublishedExtensions (ServerInstanceService service, IEnumerable<Tenant> tenants);

        Task<ValueWithLogEntries<Dictionary<string, object>>> GetServerInstanceConfiguration (ServerInstanceService service);
    }

    /// <summary>
    /// This pool manages the lifetime of powershell instances, preventing the problem of each new scan contending to log a manual entry in the event 
    /// viewer and causing a very long simultaneous response to a policy-update.
    /// </summary>
    public interface IPowershellRunnerPool
    {
        /// <summary>
        /// Reserves a PowershellRunner for use, creating a new PowershellRunner if necessary. 
        /// Powershell initialization is expensive because Powershell Core references enough DLLs to make task startup, copying
        /// to memory, and garbage collection overheads very noticeable. Worse for us,
        /// if we want to run multiple tasks concurrently, we need multiple separate clients running per thread, so this doesn't scale at all
        /// unless we reuse instances of Powershell, as implemented by this pool. 
        /// </summary>
        Task<IPowershellRunner> GetPowershellRunner (string path);

        /// <summary>
        /// Takes an existing runner and hands back a runner to use instead, for when the given one
        /// should not be reused.
        /// </summary>
        Task<IPowershellRunner> RecreatePowershellRunner (IPowershellRunner powershellRunner);
    }
}
