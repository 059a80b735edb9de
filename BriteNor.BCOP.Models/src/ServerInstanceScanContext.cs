/*
 * Flags for conditions found while scanning one server instance.
 */
namespace BriteNor.BCOP.Models;

public class ServerInstanceScanContext
{
    public bool LicenseExpired { get; set; }
    public bool ManagementServicesDisabled { get; set; }
    public bool ManagementApiServicesDisabled { get; set; }
    public bool ServerInstanceReportedAsNotRunning { get; set; }
}
