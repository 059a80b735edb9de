/*
 * Registers PluginOptions with the options system, bound to the configuration section named by
 * PluginOptions.ConfigurationSectionName.
 */
using BriteNor.BCOP.Services.Configuration;
using Microsoft.Extensions.Configuration;

namespace Microsoft.Extensions.DependencyInjection;

public static class ServicesConfigurationServiceCollectionExtensions
{
    public static IServiceCollection AddServicesConfiguration(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddOptions<PluginOptions>().Bind(configuration.GetSection(PluginOptions.ConfigurationSectionName));

        // Returns the same collection so registrations can be chained.
        return services;
    }
}
