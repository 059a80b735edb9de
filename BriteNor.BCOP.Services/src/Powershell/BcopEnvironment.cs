/*
 * Publishes two PowerShell session variables that give scripts the agent's executable path and
 * version.
 */
using System;
using System.Management.Automation.Runspaces;
using System.Reflection;
using BriteNor.BCOP.Models;
using BriteNor.Reflection;

namespace BriteNor.BCOP.Services.Powershell
{
    public static class BcopEnvironment
    {
        /// <summary>
        /// A new array is built on each access; a null process path becomes an empty string.
        /// </summary>
        public static SessionStateVariableEntry[] BcopEnvironmentVariables => new[]
        {
            new SessionStateVariableEntry("BCOP_AGENT_PATH", Environment.ProcessPath ?? "", "Full path to BCOP Management Agent"),
            new SessionStateVariableEntry("BCOP_AGENT_VERSION", new AssemblyQuickInfo(Assembly.GetEntryAssembly()).InfoVersion, "BCOP Management Agent version"),
        };
    }
}
