/*
 * Hands out PowerShell runners keyed by the server's platform version. It resolves the given path
 * to the server executable and reads that file's version, rejecting anything below 9.0. It then
 * returns the cached runner for that version, or creates, caches and returns a new one.
 * RecreatePowershellRunner drops the cached entry for a runner's version and then takes the same
 * path again, so a fresh runner is built. Because the cache is keyed by version and not by path,
 * installs with the same file version share one runner.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Management.Automation;
using System.Threading.Tasks;

namespace BriteNor.BCOP.Services.Powershell;

public class PowershellRunnerPool : IPowershellRunnerPool
{
    private ILoggerFactory loggerFactory;
    private IPowershellRunnerCache runnerCache;

    public PowershellRunnerPool(ILoggerFactory loggerFactory, IPowershellRunnerCache runnerCache)
    {
        this.loggerFactory = loggerFactory;
        this.runnerCache = runnerCache;
    }

    public async Task<IPowershellRunner> GetPowershellRunner(string path)
    {
        var serverExecutable = GetServerExecutable(path);
        var version = GetPlatformVersion(serverExecutable);

        // Any 9.x version passes, while 8.0.x throws.
        if (version < new Version(9, 0))
            throw new NoCmdletSupportException(version);

        var existingRunner = runnerCache.GetRunner(version);
        if (existingRunner is not null)
            return existingRunner;

        // The executable's folder is passed on as the platform folder the runner core works in.
        var parentDirectory = new FileInfo(serverExecutable).DirectoryName ?? throw new Exception($"Unable to determine parent directory for {serverExecutable}.");

        var runnerCore = await PowershellRunnerCore.CreateAsync(loggerFactory.CreateLogger<PowershellRunnerCore>(), version, parentDirectory);
        var runner = new PowershellRunner(loggerFactory.CreateLogger<PowershellRunner>(), runnerCore);

        runnerCache.AddRunner(version, runner);

        return runner;
    }

    public async Task<IPowershellRunner> RecreatePowershellRunner(IPowershellRunner powershellRunner)
    {
        // Removal must come first; otherwise GetPowershellRunner would just return the same cached
        // runner.
        runnerCache.RemoveRunner(powershellRunner.PlatformVersion);
        return await GetPowershellRunner(powershellRunner.PlatformPath);
    }

    private static string GetServerExecutable(string businessCentralPath)
    {
        var result = businessCentralPath;

        // Accepts either the executable itself or its folder, in which case the standard server
        // file name is appended and must exist.
        if (!File.Exists(businessCentralPath))
        {
            // Assume directory is passed
            if (!Directory.Exists(businessCentralPath))
                throw new ArgumentException($"Unknown path specified ({businessCentralPath})", nameof(businessCentralPath));

            result = Path.Join(businessCentralPath, "Microsoft.Dynamics.Nav.Server.exe");
            if (!File.Exists(result))
                throw new ArgumentException($"Unable to find BC server instance executable in path ({businessCentralPath})", nameof(businessCentralPath));
        }

        return result;
    }

    private static Version GetPlatformVersion(string serverExecutable)
    {
        Version? version;
        try
        {
            // A missing FileVersion becomes an empty string that Parse rejects, so every
            // unreadable version ends in the same exception below.
            version = Version.Parse(System.Diagnostics.FileVersionInfo.GetVersionInfo(serverExecutable).FileVersion ?? "");
        }
        catch
        {
            version = null;
        }

        if (version is null)
            throw new Exception($"Unable to determine version for {serverExecutable}");

        return version;
    }
}
