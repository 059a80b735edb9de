using System;

namespace BriteNor.BCOP.Services.Powershell;

public enum RemotingType
{
    /// <remarks>
    /// Not sure why. But when using it, the cache only works for one specific platform version, and subsequent requests for other versions fail.
    /// </remarks>
    [Obsolete("RemotingType 'None' can only be used for one specific platform version as admin module assemblies will be loaded into this application's context (so without isolation). Don't use it if not absolutely required.")]
    None = 0,
    /// <summary>
    /// Windows PowerShell and PowerShell run the admin modules apart from this process, so several
    /// platform versions can be served.
    /// </summary>
    WindowsPowershell = 1,
    Powershell = 2
}
