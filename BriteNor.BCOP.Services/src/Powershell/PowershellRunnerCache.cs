/*
 * Keeps one PowershellRunner per platform version, so a runner built for a version can be looked
 * up and reused.
 */
using System;
using System.Collections.Generic;
using BriteNor.BCOP.Models;
using Microsoft.Extensions.Logging;

namespace BriteNor.BCOP.Services.Powershell
{
    public class PowershellRunnerCache : IPowershellRunnerCache
    {
        private readonly Dictionary<Version, PowershellRunner> runners = new();

        public PowershellRunnerCache()
        {
        }

        /// <summary>
        /// Returns null when no runner is stored for that version.
        /// </summary>
        public PowershellRunner? GetRunner(Version platformVersion)
        {
            return runners.GetValueOrDefault(platformVersion);
        }

        public void AddRunner(Version platformVersion, PowershellRunner runner)
        {
            // Throws if the version already has a runner; remove it first to replace it.
            runners.Add(platformVersion, runner);
        }

        public void RemoveRunner(Version platformVersion)
        {
            // Removing a version that has no runner does nothing.
            runners.Remove(platformVersion);
        }
    }
}
