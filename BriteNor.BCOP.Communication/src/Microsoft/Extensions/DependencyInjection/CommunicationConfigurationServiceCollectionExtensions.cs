/*
 * Registers connection options bound from their configuration section, with data-annotation
 * validation, so they can be injected.
 */
using BriteNor.BCOP.Communication.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace Microsoft.Extensions.DependencyInjection;

public static class CommunicationConfigurationServiceCollectionExtensions
{
	public static IServiceCollection AddCommunicationConfiguration(
		this IServiceCollection services,
		IConfiguration configuration)
	{
		// Validation runs when the options value is first resolved, not during this registration.
		services.AddOptions<ConnectionOptions>()
			.Bind(configuration.GetSection(ConnectionOptions.ConfigurationSectionName))
			.ValidateDataAnnotations();

		return services;
	}
}
