/*
 * Waits for a Windows service to reach a given status, either by polling asynchronously under
 * per-status time limits or by turning the blocking WaitForStatus call into a boolean result.
 */
using System.ServiceProcess;
using System.Runtime.Versioning;

namespace BriteNor.BCOP.Services.Extensions
{
  [SupportedOSPlatform("windows")]
  public static class ServiceControllerExtensions
  {
    public static async Task WaitForStatusAsync(
      this ServiceController controller,
      ServiceControllerStatus desiredStatus,
      TimeSpan genericTimeout,
      CancellationToken cancellationToken,
      Dictionary<ServiceControllerStatus, TimeSpan>? statusSpecificTimeouts = null)
    {
      var utcStart = DateTime.UtcNow;
      controller.Refresh();
      // The limit is picked by the current status but measured from the start: with 30s generic
      // and 120s for StartPending, a service may stay in StartPending until 120s in total, yet
      // fails at once after changing status if 30s have already passed.
      while (controller.Status != desiredStatus)
      {
        var timeout = genericTimeout;
        if (statusSpecificTimeouts != null && statusSpecificTimeouts.TryGetValue(controller.Status, out var byStatusTimeout))
          timeout = byStatusTimeout;
        if (DateTime.UtcNow - utcStart > timeout)
          throw new System.TimeoutException($"Failed to change status for '{controller.ServiceName}' into '{desiredStatus}' in time (in {timeout.TotalSeconds} seconds). The current status is '{controller.Status}'.");
        // Polls every 250 ms; cancellation makes Task.Delay throw.
        await Task.Delay(250, cancellationToken).ConfigureAwait(false);
        controller.Refresh();
      }
    }

    public static bool TryWaitForStatus(
      this ServiceController controller,
      ServiceControllerStatus desiredStatus,
      TimeSpan timeout)
    {
      try
      {
        controller.WaitForStatus(desiredStatus, timeout);
        return true;
      }
      catch (System.ServiceProcess.TimeoutException)
      {
        // Refreshing means a caller reading Status after a false result sees the current value.
        controller.Refresh();
        return false;
      }
    }
  }
}
