using BriteNor.BCOP.Models;
using BriteNor.BCOP.Services.Powershell;
using BriteNor.BCOP.Services.Scanners;

namespace Sample;

/// <summary>
/// A scanner extension that reports the instance's name.
/// </summary>
public class SampleScannerExtension : IScannerExtension
{
    public Task<object> Execute(ServerInstanceService serverInstanceService, IPowershellRunner runner, LogEntries logEntries)
        => Task.FromResult<object>(serverInstanceService.InstanceName);
}
