/*
 * Maps the services layer's interfaces to their implementations in a dependency injection
 * container and returns the same collection so registrations can be chained. Most are singletons,
 * so every consumer in one container shares one instance.
 */
using BriteNor.BCOP.Common.InfoProviders;
using BriteNor.BCOP.Services.EventLogCollectors;
using BriteNor.BCOP.Services.Jobs;
using BriteNor.BCOP.Services.Plugins;
using BriteNor.BCOP.Services.Powershell;
using BriteNor.BCOP.Services.Scanners;
using BriteNor.BCOP.Services.WindowsServices;

namespace Microsoft.Extensions.DependencyInjection
{
  public static class BcopServicesServiceCollectionExtensions
  {
    /// <summary>
    /// Calling this twice adds duplicate descriptors; with the standard container, resolving a
    /// single service then returns the last one added.
    /// </summary>
    public static IServiceCollection AddBcopServices(
      this IServiceCollection services)
    {
      // AddSingleton defers construction until first resolution, so constructor dependencies only
      // need registering before that resolution, not before this call.
      services.AddSingleton<IEnvironmentInfoProvider, EnvironmentInfoProvider>();
      services.AddSingleton<IServerInstanceScanner, ServerInstanceScanner>();
      services.AddSingleton<IScannerExtensionLoader, ScannerExtensionLoader>();
      services.AddSingleton<IPowershellRunnerCache, PowershellRunnerCache>();
      services.AddSingleton<IPowershellRunnerPool, PowershellRunnerPool>();
      services.AddSingleton<ILongRunningQueriesCollector, LongRunningQueriesCollector>();
      // Registered only on Windows, because the service-control types are Windows-only; elsewhere,
      // resolving the factory fails.
      if (OperatingSystem.IsWindows())
        services.AddSingleton<IWindowsServiceManagerFactory, WindowsServiceManagerFactory>();
      services.AddSingleton<IPluginLoader, PluginLoader>();
      // Transient, unlike the other registrations, so each resolution creates a fresh loader.
      services.AddTransient<IJobExecutorLoader, JobExecutorLoader>();
      services.AddSingleton<IJobExecutorFactory, JobExecutorFactory>();
      services.AddSingleton<IInstanceAdminJobFacilitatorFactory, InstanceAdminJobFacilitatorFactory>();
      return services;
    }
  }
}
