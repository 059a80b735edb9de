using System;

namespace BriteNor.BCOP.Services.Powershell;

public interface IPowershellRunnerCache
{
    /// <summary>
    /// Runners are cached per platform version.
    /// </summary>
    void AddRunner(Version platformVersion, PowershellRunner runner);

    /// <param name="platformVersion">If version is <c>null</c> it indicates it's for any platform version.</param>
    PowershellRunner GetRunner(Version? platformVersion);

    /// <summary>
    /// Drops the runner of this platform version, so the next GetRunner finds none.
    /// </summary>
    void RemoveRunner(Version platformVersion);
}
