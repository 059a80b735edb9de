/*
 * Discovers Business Central / NAV server instances on a Windows machine by matching Windows
 * service names, then queries each one through a pooled PowerShell runner for configuration,
 * tenants, license, published extensions and plugin data. RunServiceInstanceScan walks the
 * services, filters and validates each instance name, and hands every survivor to
 * ScanServerInstance. That method runs ordered scan steps and retries once with a recreated runner
 * after a PowerShell session problem. Per-instance failures become log entries instead of aborting
 * the whole scan. Full, uncancelled scans are cached in LastScan, which GetServerInstance reads;
 * scanner extensions are loaded once, before the first scan.
 */
#nullable enable

using BriteNor.BCOP.Models;
using BriteNor.BCOP.Services.Extensions;
using BriteNor.BCOP.Services.Plugins;
using BriteNor.BCOP.Services.Powershell;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Management.Automation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace BriteNor.BCOP.Services.Scanners
{
    public partial class ServerInstanceScanner(
        ILogger<ServerInstanceScanner> logger,
        IPowershellRunnerPool powershellRunnerPool,
        IScannerExtensionLoader scannerExtensionLoader)
        : IServerInstanceScanner
    {
        /// <summary>
        /// Injected collaborators; the runner pool supplies one PowerShell runner per server
        /// executable path, and the extension loader is consulted only once, by
        /// EnsureExtensionsLoaded.
        /// </summary>
        private readonly ILogger<ServerInstanceScanner> _logger = logger;
        private readonly IPowershellRunnerPool _powershellRunnerPool = powershellRunnerPool;
        private readonly IScannerExtensionLoader _scannerExtensionLoader = scannerExtensionLoader;

        /// <summary>
        /// Unanchored match on the service name; for a service named
        /// "MicrosoftDynamicsNAVServer$BC210" the instanceName group is "BC210". Any service whose
        /// name contains no such segment is skipped.
        /// </summary>
        [GeneratedRegex(@"MicrosoftDynamicsNAVServer\$(?<instanceName>.+)", RegexOptions.IgnoreCase, "en-US")]
        private static partial Regex GetBcServiceRegex();
        private static readonly Regex BcServiceRegex = GetBcServiceRegex();

        /// <summary>
        /// Matches one character outside letters, digits, underscore and hyphen;
        /// IsValidInstanceName uses it to list the characters that make a name unusable.
        /// </summary>
        [GeneratedRegex(@"[^A-Za-z0-9_-]")]
        private static partial Regex GetInvalidInstanceNameCharsRegex();
        private static readonly Regex InvalidInstanceNameCharsRegex = GetInvalidInstanceNameCharsRegex();

        /// <summary>
        /// Set only by a full scan that finished without cancellation, so it is null until then and
        /// is never replaced by a filtered scan.
        /// </summary>
        internal ServerInstanceScan? LastScan { get; private set; }
        internal IndexedScannerExtension[] ScannerExtensions { get; private set; } = [];
        internal bool ScannerExtensionsLoaded { get; private set; }

        /// <summary>
        /// Returns true only when the key exists and its text is "false" in any casing; a missing
        /// key or any other value, such as "0", counts as enabled.
        /// </summary>
        private static bool ServerInstanceManagementServicesExplicitlyDisabled(Dictionary<string, object> config)
        {
            if (!config.TryGetValue("ManagementServicesEnabled", out object? value))
                return false;
            return (value.ToString() ?? "").Equals("false", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same rule as the management services check but for the API setting; it is only consulted
        /// for platform 21.0 and later.
        /// </summary>
        private static bool ServerInstanceManagementApiServicesExplicitlyDisabled(Dictionary<string, object> config)
        {
            if (!config.TryGetValue("ManagementApiServicesEnabled", out object? value))
                return false;
            return (value.ToString() ?? "").Equals("false", StringComparison.OrdinalIgnoreCase);
        }

        [SupportedOSPlatform("windows")]
        public async Task<ServerInstanceScan> RunServiceInstanceScan(CancellationToken cancellationToken)
            => await RunServiceInstanceScan([], cancellationToken);

        [SupportedOSPlatform("windows")]
        public async Task<ServerInstanceScan> RunServiceInstanceScan(string[] relevantInstances, CancellationToken cancellationToken)
        {
            // Extensions must be loaded before any instance is scanned because the scanner
            // extension data step reads ScannerExtensions.
            EnsureExtensionsLoaded();

            // The scan is stamped with its start time, not its end time, even when scanning many
            // instances takes a while.
            var scanStartTime = DateTimeOffset.Now;
            // An empty list means a full scan; only a full scan can update LastScan.
            bool isFullScan = relevantInstances.Length == 0;
            var foundServerInstances = new List<ServerInstance>();
            var logEntries = new LogEntries();
            // Shared across all instances of this run so that an out-of-memory flag set while
            // scanning one instance is visible in the final result.
            var machineScanContext = new MachineScanContext();

            foreach (ServiceController currentService in ServiceController.GetServices())
            {
                // Cancellation stops the loop between services; whatever was found so far is still
                // returned as a partial scan.
                if (cancellationToken.IsCancellationRequested)
                    break;

                var matchBcService = BcServiceRegex.Match(currentService.ServiceName);
                if (!matchBcService.Success)
                    continue;

                // If the start type cannot be read, the service is not skipped; scanning goes on
                // with an empty start type, and only a debug entry is logged.
                var serviceStartType = "";
                try
                {
                    // Disabled services are skipped entirely and produce no log entry.
                    if (currentService.StartType == ServiceStartMode.Disabled)
                        continue;
                    serviceStartType = currentService.StartType.ToString();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Unable to determine service StartType ({ServiceName}): {Message}",
                        currentService!.ServiceName, ex.Message);
                    logEntries.AddDebug(ex, $"Unable to determine service StartType: {ex.Message}", currentService!.ServiceName);
                }

                try
                {
                    // The image path is read through WMI before the relevance filter below, so
                    // every matching service costs a WMI query even in a filtered scan.
                    var serverInstanceService = new ServerInstanceService
                    {
                        InstanceName = matchBcService.Groups["instanceName"].Value,
                        ServiceName = currentService!.ServiceName,
                        ServiceDisplayName = currentService.DisplayName,
                        ImagePath = GetServiceImagePath(currentService),
                        ServiceStatus = currentService.Status.ToString(),
                        ServiceStartType = serviceStartType,
                        IsRunning = currentService.Status == ServiceControllerStatus.Running
                    };

                    if (!isFullScan && !relevantInstances.Contains(serverInstanceService.InstanceName))
                        continue;

                    // An empty Path means no executable location could be derived from the image
                    // path; throwing here routes the service into the general warning catch below.
                    if (string.IsNullOrEmpty(serverInstanceService.Path))
                        throw new ApplicationException("Could not parse path/instance/config details from service ImagePath/binPath (" + serverInstanceService.ImagePath + ")");

                    // Example: a name "BC 210!" yields invalid characters ' ' and '!'; the
                    // instance is skipped with a warning rather than scanned.
                    if (!IsValidInstanceName(serverInstanceService.InstanceName, out char[] invalidChars))
                    {
                        // Control characters are left out of the message so the log text stays
                        // printable; the suffix below signals that some were dropped.
                        var controllableInvalidChars = invalidChars.Where(singleChar => !char.IsControl(singleChar)).ToArray();
                        string logMessage = $"Instance name contains invalid characters which the admin modules can not handle. Scanning aborted. Invalid characters found: '{new string(controllableInvalidChars)}'";
                        if (controllableInvalidChars.Length < invalidChars.Length)
                            logMessage += " (amongst other, unprintable characters)";
                        _logger.LogWarning("Instance name ({InstanceName}) invalid: {Message}", serverInstanceService.InstanceName, logMessage);
                        logEntries.AddWarning(logMessage, serverInstanceService.InstanceName);
                        continue;
                    }

#pragma warning disable CA1848 // For improved performance, use the LoggerMessage delegates
                    var serverInstance = await ScanServerInstance(serverInstanceService, machineScanContext, logEntries, cancellationToken);
#pragma warning restore CA1848 // For improved performance, use the LoggerMessage delegates
                    // If cancellation arrives while this instance was being scanned, its result is
                    // discarded rather than added.
                    if (cancellationToken.IsCancellationRequested)
                        break;
                    if (serverInstance is not null)
                        foundServerInstances.Add(serverInstance);
                }
#pragma warning disable CA1031 // Do not catch general exception types
                catch (Exception ex) when (ex.Message.StartsWith("Out of memory") || ex.Message.StartsWith("Insufficient memory"))
                {
                    // Out-of-memory conditions are detected only by the message prefix; they are
                    // logged as errors and flagged on the machine context, while other failures
                    // are only warnings.
                    machineScanContext.OutOfMemoryDetected = true;

                    _logger.LogError(ex, "Out-of-memory error while scanning windows service ({ServiceName}): {Message}", currentService.ServiceName, ex.Message);
                    logEntries.AddError(ex, "Out-of-memory error while scanning windows service: " + ex.Message, currentService.ServiceName);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error while scanning windows service ({ServiceName}): {Message}", currentService.ServiceName, ex.Message);
                    logEntries.AddWarning(ex, "Error while scanning windows service: " + ex.Message, currentService.ServiceName);
                }
#pragma warning restore CA1031 // Do not catch general exception types
            }

            // The scan is built even when cancelled, so callers always receive the instances and
            // log entries gathered so far.
            var scan = new ServerInstanceScan
            {
                ScanDate = scanStartTime,
                ScanContext = machineScanContext,
                ServerInstances = [.. foundServerInstances],
                LogEntries = [.. logEntries],
            };
            // Cancelled or filtered scans are returned to the caller but never cached, so LastScan
            // always reflects a complete enumeration.
            if (isFullScan && !cancellationToken.IsCancellationRequested)
            {
                LastScan = scan;
                _logger.LogInformation("{InstanceCount} BC service instances found ({RunningInstanceCount} running)",
                    foundServerInstances.Count,
                    foundServerInstances.Where(instance => instance.IsRunning).Count());
            }
            return scan;
        }

        private static bool IsValidInstanceName(string instanceName, out char[] invalidChars)
        {
            // Each offending character is listed once; for "a b c" the result is a single space
            // and the method returns false.
            invalidChars = [.. InvalidInstanceNameCharsRegex.Matches(instanceName)
                .Select(match => match.Value[0])
                .Distinct()];

            return invalidChars.Length == 0;
        }

        private async Task<ServerInstance?> ScanServerInstance(
            ServerInstanceService serverInstanceService,
            MachineScanContext machineScanContext,
            LogEntries logEntries, CancellationToken cancellationToken)
        {
            // Drives the retry loop below; because enum values are ordered, scanState++ moves
            // InitialScan to RecreateRunner and RecreateRunner to ErrorsOccured.
            var scanState = ScanState.InitialScan;
            var scanContext = new ServerInstanceScanContext();
            // Case-insensitive so lookups such as "DatabaseName" and "ManagementServicesEnabled"
            // work regardless of how the configuration keys are cased.
            var config = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var tenants = new List<Tenant>();
            var extensions = new List<PublishedExtension>();
            LicenseInfo? serverLicense = null;
            Dictionary<string, Dictionary<string, object>>? scannerExtensionData = null;

            // Steps are grouped by the conditions under which they run; each Action assigns into
            // the locals above, so results survive even when a later step throws.
            var scanStepsAlways = new List<ServerInstanceScanStep>(1) {
                new() {
                    Description = "server instance configuration",
                    Action = async (runner, _) => config = (await runner.GetServerInstanceConfiguration(serverInstanceService)).Unwrap(logEntries)
                },
            };
            // These steps run only when the service is running and management services are not
            // disabled; tenants need platform 10.0 or later.
            var scanStepsIfManagable = new List<ServerInstanceScanStep>(1) {
                new() {
                    Description = "tenants",
                    ShouldRunPredicate = runner => runner.PlatformVersion >= new Version(10, 0),
                    Action = async (runner, context) => tenants = (await runner.GetTenants(serverInstanceService, context.ManagementApiServicesDisabled)).Unwrap(logEntries)
                },
            };
            // Run after the tenants step, which the published extensions step depends on because
            // it receives the tenants list. A license exception from any step ends the sequence
            // and leaves later results at their defaults.
            var scanStepsNeedingValidLicense = new List<ServerInstanceScanStep>(3) {
                new() {
                    Description = "server license",
                    Action = async (runner, _) => serverLicense = (await runner.GetServerLicense(serverInstanceService)).Unwrap(logEntries)
                },
                new() {
                    Description = "published extensions",
                    ShouldRunPredicate = runner => runner.PlatformVersion >= new Version(11, 0),
                    Action = async (runner, _) => extensions = (await runner.GetPublishedExtensions(serverInstanceService, tenants)).Unwrap(logEntries)
                },
                new() {
                    Description = "scanner extension data",
                    Action = async (runner, _) => scannerExtensionData = await GetScannerExtensionData(serverInstanceService, runner, logEntries)
                },
            };

            try
            {
                // At most two passes: the first with the pooled runner, the second with a
                // recreated one if the first hit a PowerShell session problem.
                do
                {
                    if (cancellationToken.IsCancellationRequested)
                        return null;

                    // The runner is looked up by executable path, so instances sharing an
                    // executable share a runner.
                    var powershellRunner = await _powershellRunnerPool.GetPowershellRunner(serverInstanceService.Path);
                    if (scanState == ScanState.RecreateRunner)
                    {
                        const string LogMessage = "The Powershell runner is being recreated. " +
                                    "The scan results for this server instance might be unreliable.";
                        logEntries.AddInfo(LogMessage, serverInstanceService.InstanceName);

                        // On the retry pass the pooled runner is replaced and a note is logged
                        // that results may be unreliable.
                        powershellRunner = await _powershellRunnerPool.RecreatePowershellRunner(powershellRunner!);
                    }
                    // The runner writes its own log entries into this scan's shared log.
                    powershellRunner!.Log = logEntries;

                    // Labels the step that failed when an exception is wrapped below; "details"
                    // only remains if something throws before any step has been started.
                    string stepDescription = "details";
                    try
                    {
                        foreach (var step in scanStepsAlways)
                        {
                            if (step.ShouldRunPredicate(powershellRunner))
                            {
                                stepDescription = step.Description;
                                await step.Action(powershellRunner, scanContext);
                            }
                        }

                        // Evaluated after the configuration step so that the configuration value
                        // just read can decide whether management steps run.
                        scanContext.ManagementServicesDisabled = ServerInstanceManagementServicesExplicitlyDisabled(config);

                        // On platforms below 21.0 the API flag is never read from configuration
                        // and only becomes true through the exception handler below.
                        if (powershellRunner.PlatformVersion >= new Version(21, 0))
                            scanContext.ManagementApiServicesDisabled = ServerInstanceManagementApiServicesExplicitlyDisabled(config);

                        if (serverInstanceService.IsRunning && !scanContext.ManagementServicesDisabled)
                        {
                            foreach (var step in scanStepsIfManagable.Concat(scanStepsNeedingValidLicense))
                            {
                                if (step.ShouldRunPredicate(powershellRunner))
                                {
                                    stepDescription = step.Description;
                                    await step.Action(powershellRunner, scanContext);
                                }
                            }
                        }
                        // Reached only when every applicable step completed; any of the handled
                        // exceptions below leaves the state unchanged, which also ends the loop.
                        scanState = ScanState.Successful;
                    }
                    catch (Exception ex) when (ex.IsLicenseIssueException())
                    {
                        // Recorded as a flag rather than an error; the instance is still returned
                        // with whatever was gathered before the license step failed.
                        scanContext.LicenseExpired = true;
                    }
                    catch (Exception ex) when (ex.IsNoEndpointListeningException())
                    {
                        scanContext.ManagementServicesDisabled = true;
                    }
                    catch (Exception ex) when (ex.IsApiOperationFailedException())
                    {
                        scanContext.ManagementApiServicesDisabled = true;
                    }
                    catch (Exception ex) when (ex.IsInstanceNotRunningException())
                    {
                        scanContext.ServerInstanceReportedAsNotRunning = true;
                    }
                    catch (Exception ex) when (!ex.IsPowershellSessionIssue())
                    {
                        // Any other non-session error is wrapped with the current step description
                        // so the outer handler can report which step failed.
                        if (ex.IsOutOfMemoryException())
                            machineScanContext.OutOfMemoryDetected = true;
                        throw new InstanceScanStepException(ex, stepDescription);
                    }
                    catch (Exception ex) when (ex.IsPowershellSessionIssue())
                    {
                        // First session failure: InitialScan becomes RecreateRunner and the loop
                        // runs again; a second failure turns RecreateRunner into ErrorsOccured and
                        // the loop stops.
                        scanState++;
                    }
                }
                while (scanState == ScanState.RecreateRunner);
            }
            catch (NoCmdletSupportException nocse)
            {
                // Instances the runner cannot handle are dropped from the result; only a trace
                // entry is recorded.
                _logger.LogDebug(nocse, "Server instance ({InstanceName}) not supported: {Message}",
                    serverInstanceService.InstanceName, nocse.Message);
                logEntries.AddTrace("Server instance not supported: " + nocse.Message, serverInstanceService.InstanceName);
                return null;
            }
            catch (ArgumentException aex) when (aex.Message.StartsWith("Unknown path specified"))
            {
                // Matches on the message prefix; the instance is dropped because its executable
                // appears to be gone.
                _logger.LogInformation("The executable of the server instance ({ServiceName}) doesn't seem to exist any longer: {Message}",
                    serverInstanceService.InstanceName, aex.Message);
                logEntries.AddWarning("The executable of the server instance doesn't seem to exist any longer: " + aex.Message, serverInstanceService.InstanceName);
                return null;
            }
            catch (InstanceScanStepException issex)
            {
#pragma warning disable CA1031 // Do not catch general exception types
                // The wrapped cause is logged rather than the wrapper, falling back to the wrapper
                // when it has no inner exception.
                Exception exceptionToLog = issex.InnerException ?? issex;
                // A key that is present with an empty string value counts; a missing key gives
                // null and falls to the error branch. Example: DatabaseName = "" downgrades the
                // failure to a warning.
                if (config.GetValueOrDefault("DatabaseName") as string is "" ||
                    config.GetValueOrDefault("DatabaseServer") as string is "")
                {
                    _logger.LogWarning("No database and/or database server set up in the config file for {instanceName}, so an error occurred: {message}",
                        serverInstanceService.InstanceName, exceptionToLog.Message);
                    logEntries.AddWarning(exceptionToLog, "No database and/or database server set up in the config file, so an error occurred: " + exceptionToLog.Message, serverInstanceService.InstanceName);
                }
                else
                {
                    _logger.LogError("Error while retrieving {stepDescription} for {instanceName}: {message}",
                        issex.StepDescription, serverInstanceService.InstanceName, exceptionToLog.Message);
                    logEntries.AddError(exceptionToLog, "Error retrieving " + issex.StepDescription + ": " + exceptionToLog.Message, serverInstanceService.InstanceName);
                }
#pragma warning restore CA1031 // Do not catch general exception types
                // Whatever was collected before the failure is still returned, marked unreliable.
                scanState = ScanState.ErrorsOccured;
            }
#pragma warning disable CA1031 // Do not catch general exception types
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while scanning server instance ({InstanceName}): {Message}",
                    serverInstanceService.InstanceName, ex.Message);
                logEntries.AddError(ex, "Error while scanning server instance: " + ex.Message, serverInstanceService.InstanceName);
                scanState = ScanState.ErrorsOccured;
            }
#pragma warning restore CA1031 // Do not catch general exception types

            // The instance is returned whenever the scan was not cancelled and not rejected above,
            // even after errors; the flags below tell consumers how far to trust it.
            var serverInstance = new ServerInstance
            {
                InstanceName = serverInstanceService.InstanceName,
                PlatformVersion = GetPlatformVersion(serverInstanceService),
                ImagePath = serverInstanceService.ImagePath ?? "",
                ServiceStatus = serverInstanceService.ServiceStatus,
                ServiceStartType = serverInstanceService.ServiceStartType,
                IsRunning = serverInstanceService.IsRunning,
                ServiceName = serverInstanceService.ServiceName,
                ServiceDisplayName = serverInstanceService.ServiceDisplayName,
                Configuration = config,
                Tenants = tenants,
                ScanContext = scanContext,
                ScanDetailsUnreliable = scanState == ScanState.ErrorsOccured,
                ScanDetailsUnusable = config.Count == 0,
                Extensions = extensions,
                License = serverLicense,
                PluginData = scannerExtensionData,
            };
            LogAboutFoundServerInstance(serverInstance);

            return serverInstance;
        }

        private async Task<Dictionary<string, Dictionary<string, object>>?> GetScannerExtensionData(
            ServerInstanceService serverInstanceService,
            IPowershellRunner runner,
            LogEntries logEntries)
        {
            // Null, rather than an empty dictionary, means no scanner extensions are loaded at
            // all.
            if (ScannerExtensions.Length == 0)
                return null;

            var extensionData = new Dictionary<IndexedScannerExtension, object?>();
            foreach (var scannerExtension in ScannerExtensions)
            {
                try
                {
                    // Each extension gets its own log list, copied into the shared log only after
                    // it succeeds; entries from an extension that throws are not copied.
                    LogEntries extensionLogEntries = [];
                    extensionData.Add(
                        scannerExtension,
                        await scannerExtension.ScannerExtension.Execute(serverInstanceService, runner, extensionLogEntries)
                    );

                    if (extensionLogEntries.Count > 0)
                        logEntries.AddRange(extensionLogEntries);
                }
#pragma warning disable CA1031 // Do not catch general exception types
                catch (Exception ex)
                {
                    // A failing extension is skipped with a warning and leaves no key in the
                    // result, while the remaining extensions still run.
                    _logger.LogWarning("Error while retrieving {PluginExtensionData} extension data for {InstanceName}: {Message}",
                        scannerExtension.FullName, serverInstanceService.InstanceName, ex.Message);
                    logEntries.AddWarning(ex, $"Error while retrieving {scannerExtension.FullName} extension data for {serverInstanceService.InstanceName}: {ex.Message}");
                }
#pragma warning restore CA1031 // Do not catch general exception types
            }
            // Nests results by plugin, then extension, with camel-cased keys; plugin "MyPlugin"
            // with extension "TenantInfo" becomes data["myPlugin"]["tenantInfo"].
            return extensionData
                .GroupBy(item => item.Key.Plugin.Name)
                .ToDictionary(
                    group => JsonNamingPolicy.CamelCase.ConvertName(group.Key),
                    group => group.ToDictionary(i => JsonNamingPolicy.CamelCase.ConvertName(i.Key.ExtensionName), i => i.Value!)
                );
        }

        [SupportedOSPlatform("windows")]
        private static string GetServiceImagePath(ServiceController service)
        {
            // Enumerates every service through WMI and compares names, because the executable path
            // with its arguments is read from the PathName property.
            var query = "SELECT * FROM Win32_Service";
            using var searcher = new System.Management.ManagementObjectSearcher(query);
            using var collection = searcher.Get();
            foreach (var wmiService in collection)
            {
                // Each WMI object is disposed as soon as it has been checked, including the one
                // that matched.
                using (wmiService)
                {
                    if ((wmiService["Name"] as string) == service.ServiceName)
                        return (wmiService["PathName"] as string) ?? "";
                }
            }
            // An unmatched service yields an empty path, which leads the caller to reject it as
            // unparsable.
            return string.Empty;
        }

        private Version? GetPlatformVersion(ServerInstanceService service)
        {
            Version? result;
            try
            {
                // A missing file version becomes an empty string, which Version.Parse rejects, so
                // that case also ends in null with a warning.
                result = System.Version.Parse(FileVersionInfo.GetVersionInfo(service.Path)?.FileVersion ?? "");
            }
#pragma warning disable CA1031
            catch
            {
                result = null;
                _logger.LogWarning("Unable to determine platform version (for server executable {ServicePath})", service.Path);
            }
#pragma warning restore CA1031
            return result;
        }

        [SupportedOSPlatform("windows")]
        public ServerInstance? GetServerInstance(string instanceName, bool fallbackToSearchOnNoScan = false)
        {
            // Null and empty names are rejected before any lookup or scan is attempted.
            if (string.IsNullOrEmpty(instanceName))
                throw new ArgumentException($"'{nameof(instanceName)}' cannot be null or empty.", nameof(instanceName));

            // With a cached full scan the lookup never rescans, so an instance added after that
            // scan is not found here.
            if (LastScan is not null)
                return LastScan.ServerInstances.FirstOrDefault(instance => instance.InstanceName == instanceName);

            else
                if (!fallbackToSearchOnNoScan)
                return null;

            // No full scan available yet, so scan just this instance, giving it 90 seconds.
            using var timeout = new CancellationTokenSource(90000);
            // Blocks the calling thread on the asynchronous scan; the filtered scan does not
            // update LastScan, so each such call scans again.
            return RunServiceInstanceScan([instanceName], timeout.Token).Result.ServerInstances.FirstOrDefault(instance => instance.InstanceName == instanceName);
        }

        private void EnsureExtensionsLoaded()
        {
            // Loading happens at most once per scanner object; later scans reuse the same
            // extension array.
            if (ScannerExtensionsLoaded)
                return;
            ScannerExtensions = _scannerExtensionLoader.GetScannerExtensions();
            ScannerExtensionsLoaded = true;
        }

        private void LogAboutFoundServerInstance(ServerInstance serverInstance)
        {
            // Exactly one debug line is written per instance; a stopped service is reported by
            // status, and a running one by what the scan could reach.
            if (!serverInstance.IsRunning)
            {
                _logger.LogDebug("Processed {InstanceName}: Database: {DatabaseServer} > {DatabaseName} [status {Status}]",
                    serverInstance.InstanceName, serverInstance.DatabaseServer, serverInstance.DatabaseName, serverInstance.ServiceStatus);
            }
            else if (serverInstance.ScanContext.ManagementServicesDisabled)
            {
                _logger.LogDebug("Processed {InstanceName}: Database: {DatabaseServer} > {DatabaseName} [Management Services disabled / unreachable]",
                    serverInstance.InstanceName, serverInstance.DatabaseServer, serverInstance.DatabaseName);
            }
            else
            {
                string scanDetail;
                // API services take precedence over unreliability in the remark, so an unreliable
                // scan with API services disabled is reported only as disabled.
                if (serverInstance.ScanContext.ManagementApiServicesDisabled)
                    scanDetail = "Management API Services disabled / unreachable";
                else
                    if (serverInstance.ScanDetailsUnreliable)
                    scanDetail = "Unreliable scan results";
                else
                {
                    _logger.LogDebug("Processed {InstanceName}: Database: {DatabaseServer} > {DatabaseName} ({TenantCount} tenants, {ExtensionCount} extensions)",
                        serverInstance.InstanceName, serverInstance.DatabaseServer, serverInstance.DatabaseName, serverInstance.Tenants.Count, serverInstance.Extensions.Count);
                    return;
                }
                _logger.LogDebug("Processed {InstanceName}: Database: {DatabaseServer} > {DatabaseName} ({TenantCount} tenants, {ExtensionCount} extensions) [{AdditionalRemarks}]",
                    serverInstance.InstanceName, serverInstance.DatabaseServer, serverInstance.DatabaseName, serverInstance.Tenants.Count, serverInstance.Extensions.Count, scanDetail);
            }
        }

        /// <summary>
        /// One named scan step; the description labels failures, and the predicate lets a step be
        /// skipped on older platform versions.
        /// </summary>
        private class ServerInstanceScanStep
        {
            public required Func<IPowershellRunner, ServerInstanceScanContext, Task> Action { get; init; }
            public required string Description { get; init; }
            /// <summary>
            /// Defaults to always running when no platform condition applies.
            /// </summary>
            public Func<IPowershellRunner, bool> ShouldRunPredicate { get; init; } = _ => true;
        }

        /// <summary>
        /// Member order is relied on: the retry loop advances the state with ++, so inserting or
        /// reordering members changes the retry behaviour.
        /// </summary>
        private enum ScanState
        {
            InitialScan,
            RecreateRunner,
            ErrorsOccured,
            Successful
        }
    }
}
