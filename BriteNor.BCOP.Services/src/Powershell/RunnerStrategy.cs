/*
 * Defines four fixed strategies, each describing which admin cmdlet module files a platform
 * version uses, the subfolder they live in and which PowerShell host runs them.
 * GetForPlatformVersion picks one by comparing the version against fixed thresholds.
 * GetAdminModulesPath then joins the chosen strategy's subfolder onto the platform path, or
 * returns the path unchanged when no subfolder is set.
 */
using System;
using System.IO;

namespace BriteNor.BCOP.Services.Powershell
{
    public class RunnerStrategy
    {
        public static readonly RunnerStrategy NetFrameworkStrategy;
        public static readonly RunnerStrategy HybridStrategy;
        public static readonly RunnerStrategy CurrentStrategy;
        public static readonly RunnerStrategy BridgeStrategy;

        static RunnerStrategy ()
        {
            // An empty location means the modules sit directly in the platform folder.
            NetFrameworkStrategy = new RunnerStrategy {
                AdminModuleLocations = "",
                AdminModules = [ "Microsoft.Dynamics.Nav.Management.dll", "Microsoft.Dynamics.Nav.Apps.Management.dll" ],
                RemotingType = RemotingType.WindowsPowershell,
                AdminModulesDescription = "Windows Powershell cmdlet modules",
            };

            HybridStrategy = new RunnerStrategy {
                AdminModuleLocations ="Management",
                AdminModules = [ "Microsoft.Dynamics.Nav.Management.dll", "Microsoft.Dynamics.Nav.Apps.Management.dll" ],
                RemotingType = RemotingType.WindowsPowershell,
                AdminModulesDescription = "Windows Powershell cmdlet modules",
            };

            // The only strategy using RemotingType.Powershell, and the only one that keeps the
            // default description.
            CurrentStrategy = new RunnerStrategy {
                AdminModuleLocations = "Admin",
                AdminModules = [ "Microsoft.BusinessCentral.Management.dll", "Microsoft.BusinessCentral.Apps.Management.dll" ],
                RemotingType = RemotingType.Powershell,
            };

            // Loads just the management module, without the apps module the other strategies
            // include.
            BridgeStrategy = new RunnerStrategy {
                AdminModuleLocations = "Management",
                AdminModules = [ "Microsoft.Dynamics.Nav.Management.dll" ],
                RemotingType = RemotingType.WindowsPowershell,
                AdminModulesDescription = "Compatibility / bridge Windows Powershell cmdlet modules",
            };
        }

        public static RunnerStrategy GetForPlatformVersion (Version platformVersion)
        {
            // Thresholds are checked from highest to lowest. For example, 24.0.20409.0 gives
            // Current, 24.0.10000 gives Bridge, 23.5 gives Hybrid and 21.0 gives NetFramework.
            if (platformVersion >= new Version(24, 0, 20409))
                return CurrentStrategy;
            else if (platformVersion >= new Version(24, 0, 0))
                return BridgeStrategy;
            else if (platformVersion >= new Version(22, 0, 0))
                return HybridStrategy;
            else
                return NetFrameworkStrategy;
        }

        public required RemotingType RemotingType { get; init; }

        public required string AdminModuleLocations { get; init; }

        public required string[] AdminModules { get; init; }

        public string GetAdminModulesPath(string platformPath)
        {
            // A location that is only whitespace is treated like an empty one.
            if (!string.IsNullOrWhiteSpace(AdminModuleLocations))
                return Path.Join(platformPath, AdminModuleLocations);
            else
                return platformPath;
        }

        /// <summary>
        /// Used only where a strategy sets no description of its own.
        /// </summary>
        public string AdminModulesDescription { get; init; } = "Powershell cdmlet modules";
    }
}
