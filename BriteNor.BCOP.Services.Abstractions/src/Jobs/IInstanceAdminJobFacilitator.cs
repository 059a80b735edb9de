using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using BriteNor.BCOP.Models;
using BriteNor.BCOP.Services.Powershell;

namespace BriteNor.BCOP.Services.Jobs
{
    /// <summary>
    /// This facilitator implementation encapsulates a number of helper methods intended to focus on the business logic of a plugin implementation 
    /// instead of repeating the testing and naming of basic conventional tasks required to fulfill a specific function. It is instance-scoped
    /// instead of being globally scoped (a singleton) since it may involve expensive resources that need to be reused for performance sake, 
    /// and must be disposed of when they are no longer needed by the task, rather than kept running in the background. For the other
    /// platform scanners that require contacting external servers for information about the state of a server, this implementation should
    /// perform the appropriate sequence of actions to establish a connection before running other powershell commands to gather the necessary information. 
    /// </summary>
    public interface IInstanceAdminJobFacilitator
    {
        /// <summary>
        /// Returns a span, so callers must copy it to keep the value beyond immediate use.
        /// </summary>
        ReadOnlySpan<char> GetServerInstancePath ();

        /// <summary>
        /// Validates the agent's job payload to determine if it includes the necessary information to scan the requested server, and if so, returns
        /// the intended server instance or an appropriate exception. Since the agent's job payload has strict semantics, this is a helper method to 
        /// assist plugin writing. 
        /// </summary>
        ServerInstance GetServerInstance ([CallerMemberName] string callingMethodName = nameof (GetServerInstance));


        /// <summary>
        /// Asynchronous because getting a runner may mean creating a PowerShell instance or reusing
        /// one from a pool.
        /// </summary>
        Task<IPowershellRunner> GetInstancePowershellRunner ();
        
        /// <summary>
        /// Validates that the scanning tool can retrieve information from the associated server before trying to retrieve the information
        /// </summary>
        void EnsureServerInstanceExists ();

        /// <summary>
        /// Validates that the scanning tool can retrieve information from the associated server before trying to retrieve the information
        /// </summary>
        void EnsureServerInstanceRunning ();

    }
}
