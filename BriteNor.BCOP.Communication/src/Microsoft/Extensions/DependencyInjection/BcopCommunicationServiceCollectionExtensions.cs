using BriteNor.BCOP.Communication;
using BriteNor.BCOP.Communication.ODataClient;
using BriteNor.BCOP.Communication.Operations;
using BriteNor.BCOP.Models;

namespace Microsoft.Extensions.DependencyInjection;

public static class BcopCommunicationServiceCollectionExtensions
{
    /// <summary>
    /// Registers required BCOP communication services.
    /// </summary>
    /// <param name="services">IServiceCollection to add registrations to</param>
    /// <returns>The same but with added service registrations</returns>
    public static IServiceCollection AddBcopCommunication(this IServiceCollection services)
    {
        // Singletons: one client, with its CompanyId, headers and active server, is shared by
        // every consumer. Initialization and failover therefore apply process-wide.
        services.AddSingleton<IODataClient, BCODataClient>();
        services.AddSingleton<IODataOperationFactory>(provider => new BcopOperationFactory { Client = provider.GetRequiredService<IODataClient>() });
        services.AddSingleton<IPluginDataRequestor, PluginDataRequestor>();

        return services;
    }
}
