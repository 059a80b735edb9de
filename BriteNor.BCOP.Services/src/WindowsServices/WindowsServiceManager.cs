using BriteNor.BCOP.Services.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.PowerShell;
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace BriteNor.BCOP.Services.WindowsServices
{
    /// <summary>
    /// Manages one Windows service, named by ServiceName; every method except Install goes through
    /// GetServiceController, so it throws when the name is blank.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class WindowsServiceManager : IWindowsServiceManager
    {

        private readonly ILogger<WindowsServiceManager> _log;
        public string ServiceName { get; init; }

        public WindowsServiceManager(ILogger<WindowsServiceManager> logger, string serviceName)
        {
            _log = logger;
            ServiceName = serviceName;
        }

        /// <summary>
        /// Shared by every instance and built lazily on first use; the null check has no lock, so
        /// concurrent first calls can each build one and the last assignment wins.
        /// </summary>
        private static InitialSessionState? defaultInitialSessionState;
        private static InitialSessionState DefaultInitialSessionState
        {
            get
            {
                if (defaultInitialSessionState is not null)
                {
                    return defaultInitialSessionState;
                }

                defaultInitialSessionState = InitialSessionState.CreateDefault();
                // RemoteSigned is set on the shared session state, so it applies to every
                // PowerShell instance created from it.
                defaultInitialSessionState.ExecutionPolicy = ExecutionPolicy.RemoteSigned;
                return defaultInitialSessionState;
            }
        }


        /// <summary>
        /// This function installs this service to windows!
        /// binpath is the path to executable, can be more complicated for DLLs and additional parameters.
        /// </summary>
        /// <exception cref="ArgumentException">Thrown if ServiceName is NullOrWhiteSpace</exception>
        public async Task<bool> Install(string binPath, string displayName, StartupType startupType, string description = "")
        {

            if (string.IsNullOrWhiteSpace(ServiceName))
            {
                throw new ArgumentException($"{nameof(ServiceName)} can not be unset or consists of just whitespace. Please provide a valid {nameof(ServiceName)} before running the {nameof(Install)} method.");
            }

            // Counts records written to the error stream; success means none were written,
            // whatever New-Service returned.
            int errors = 0;


            using PowerShell ps = PowerShell.Create(DefaultInitialSessionState);
            ps.AddCommand("New-Service")
                    .AddParameter("Name", ServiceName)
                    .AddParameter("BinaryPathName", binPath)
                    .AddParameter("DisplayName", displayName)
                    .AddParameter("StartupType", startupType.ToString())
                    .AddParameter("Description", description)
                    .ConnectStreamsToLogger(_log, true); // Connect Powershell runspace's streams to our logger
            // Subscribed after the streams are connected to the logger, so each error is both
            // logged and counted.
            ps.Streams.Error.DataAdded += (sender, e) => errors++;
            await ps.InvokeAsync();
            // Non-terminating errors only land in the stream and are counted here; an error thrown
            // out of InvokeAsync propagates instead of returning false.
            return errors == 0;



        }



        /// <summary>
        /// Gets a ServiceController for the object's service and throws exceptions out if the Service name can not be looked up.
        /// </summary>
        private ServiceController GetServiceController()
        {
            if (string.IsNullOrWhiteSpace(ServiceName))
            {
                throw new ArgumentException($"{nameof(ServiceName)} can not be unset or consists of just whitespace. Please provide a valid {nameof(ServiceName)} before running any of the methods acting on the service.", nameof(ServiceName));
            }

            // Only checks the name for blanks; whether the service exists is found out when the
            // controller is first used.
            return new ServiceController(ServiceName);
        }

        /// <summary>
        /// Starts the service and returns the ServiceController pointing to the service it started.
        /// It will not wait for the service to enter a ready state.
        /// </summary>
        public ServiceController StartAndForget()
        {
            ServiceController sc = GetServiceController();
            sc.Start();
            return sc;
        }

        /// <summary>
        /// Stops the service and returns the ServiceController pointing to the service it stopped.
        /// It will not wait for the service to reach a stopped state.
        /// </summary>
        public ServiceController StopAndForget()
        {
            ServiceController sc = GetServiceController();
            sc.Stop();
            return sc;
        }

        /// <summary>
        /// Calls the StartAndForget method and then waits for the service to enter a running state or throws a TimeoutException if any of the timeouts are reached.
        /// </summary>
        /// <param name="pendingTimeoutSeconds">How many seconds to wait while the server is in a pending state (StartPending) before raising a TimeoutException.</param>
        /// <param name="otherTimeoutSeconds">How many seconds to wait while the server is in other states before raising a TimeoutException."</param>
        public async Task<ServiceController> StartAsync(System.Threading.CancellationToken cancellationToken, int pendingTimeoutSeconds = 30, int otherTimeoutSeconds = 30)
        {
            // Only StartPending gets its own limit; every other state while waiting uses
            // otherTimeoutSeconds.
            StatusSpecificTimeouts pendingTimeout = new()
            {
                { ServiceControllerStatus.StartPending, TimeSpan.FromSeconds(pendingTimeoutSeconds) }
            };
            // The start request is sent before waiting, so a timeout or cancellation leaves the
            // service starting.
            ServiceController sc = StartAndForget();
            await sc.WaitForStatusAsync(ServiceControllerStatus.Running, TimeSpan.FromSeconds(otherTimeoutSeconds), cancellationToken, pendingTimeout);
            return sc;
        }

        /// <summary>
        /// Calls the StopAndForget method and then waits for the service to enter a stopped state or throws a TimeoutException if any of the timeouts are reached.
        /// </summary>
        /// <param name="pendingTimeoutSeconds">How many seconds to wait while the server is in a pending state (StopPending) before raising a TimeoutException.</param>
        /// <param name="otherTimeoutSeconds">How many seconds to wait while the server is in other states before raising a TimeoutException.</param>
        public async Task<ServiceController> StopAsync(System.Threading.CancellationToken cancellationToken, int pendingTimeoutSeconds = 30, int otherTimeoutSeconds = 30)
        {
            // Only StopPending gets its own limit; every other state while waiting uses
            // otherTimeoutSeconds.
            StatusSpecificTimeouts pendingTimeout = new()
            {
                { ServiceControllerStatus.StopPending, TimeSpan.FromSeconds(pendingTimeoutSeconds) }
            };
            // The stop request is sent before waiting, so a timeout or cancellation leaves the
            // service stopping.
            ServiceController sc = StopAndForget();
            await sc.WaitForStatusAsync(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(otherTimeoutSeconds), cancellationToken, pendingTimeout);
            return sc;
        }

        /// <summary>
        /// Returns the status of the service according to the Windows service manager
        /// </summary>
        public ServiceControllerStatus GetServiceStatus()
        {
            // Reads through a fresh controller on each call, so the value is current and not
            // cached. The controller is released once its status is read.
            using var controller = GetServiceController();
            return controller.Status;
        }

        /// <summary>
        /// Install passes the member name via ToString, so the names must match New-Service's
        /// StartupType values; the numbers play no part.
        /// </summary>
        public enum StartupType
        {
            Automatic = 0,
            AutomaticDelayedStart = 1,
            Disabled = 2,
            Manual = 3,
        }
    }
}
