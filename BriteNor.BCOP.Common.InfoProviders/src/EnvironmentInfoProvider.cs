/*
 * Reports details about the host machine. Each property reads the runtime again on every access,
 * so values are never cached.
 */
using System.Runtime.InteropServices;

namespace BriteNor.BCOP.Common.InfoProviders;

public class EnvironmentInfoProvider : IEnvironmentInfoProvider
{
    public string MachineName => Environment.MachineName;
    /// <summary>
    /// Boot time is the current local time minus the milliseconds since system start. For example,
    /// a TickCount64 of 3,600,000 gives one hour ago.
    /// </summary>
    public DateTimeOffset LastBoot => DateTimeOffset.Now.AddMilliseconds(-Environment.TickCount64);
    public string Timezone => TimeZoneInfo.Local.DisplayName;
    public string OSDescription => RuntimeInformation.OSDescription;
}
