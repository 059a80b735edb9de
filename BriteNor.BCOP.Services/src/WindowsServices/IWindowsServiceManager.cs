/*
 * Declares control of one Windows service, named by ServiceName. Callers can query its status and
 * install it. They can start or stop it either asynchronously, with timeouts and cancellation, or
 * synchronously.
 */
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Threading;

namespace BriteNor.BCOP.Services.WindowsServices;

public interface IWindowsServiceManager
{
    /// <summary>
    /// ServiceName is init-only, so it can be set only during object initialization.
    /// </summary>
    string ServiceName { get; init; }

    ServiceControllerStatus GetServiceStatus();

    Task<bool> Install(
        string binPath,
        string displayName,
        WindowsServiceManager.StartupType startupType,
        string description = "");

    /// <returns>New <see cref="System.ServiceProcess.ServiceControllerStatus.Running"/> state, if successfully started, else <see cref="System.ServiceProcess.ServiceControllerStatus.Stopped"/>.</returns>
    Task<ServiceController> StartAsync(CancellationToken cancellationToken, int pendingTimeoutSeconds = 30, int otherTimeoutSeconds = 30);

    /// <summary>
    /// Returns synchronously and takes no timeouts or cancellation token, unlike StartAsync.
    /// </summary>
    ServiceController StartAndForget();

    /// <returns>New <see cref="System.ServiceProcess.ServiceControllerStatus.Stopped"/> state, if successfully stopped, else <see cref="System.ServiceProcess.ServiceControllerStatus.Running"/>.</returns>
    Task<ServiceController> StopAsync(CancellationToken cancellationToken, int pendingTimeoutSeconds = 30, int otherTimeoutSeconds = 30);

    ServiceController StopAndForget();
}
