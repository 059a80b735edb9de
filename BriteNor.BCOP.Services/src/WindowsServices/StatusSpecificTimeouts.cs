using System.ServiceProcess;

namespace BriteNor.BCOP.Services.WindowsServices;

/// <summary>
/// Map of timeout values for specific Windows service statuses
/// </summary>
internal class StatusSpecificTimeouts : Dictionary<ServiceControllerStatus, TimeSpan>
{
}
