/*
 * Contract for the host details that EnvironmentInfoProvider reads from the runtime.
 */
namespace BriteNor.BCOP.Common.InfoProviders;

public interface IEnvironmentInfoProvider
{
    string MachineName { get; }
    DateTimeOffset LastBoot { get; }
    string Timezone { get; }
    string OSDescription { get; }
}
