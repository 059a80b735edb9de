// Stand-in for the System.CommandLine.Hosting package, which the package registry does not serve.
// It holds only what the agent's Program.cs calls: UseHost(Action<IHostBuilder>).
using System.CommandLine.Builder;
using Microsoft.Extensions.Hosting;

namespace System.CommandLine.Hosting;

/// <summary>
/// Runs every command invocation inside a generic host.
/// </summary>
public static class HostingExtensions
{
    /// <summary>
    /// For each invocation, builds a host with the given configuration, starts it before the
    /// command runs and stops it after the command has finished.
    /// </summary>
    public static CommandLineBuilder UseHost(this CommandLineBuilder builder, Action<IHostBuilder> configureHost)
    {
        return builder.UseMiddleware(async (context, next) =>
        {
            var hostBuilder = new HostBuilder();
            configureHost(hostBuilder);

            using var host = hostBuilder.Build();
            await host.StartAsync();
            try
            {
                await next(context);
            }
            finally
            {
                await host.StopAsync();
            }
        });
    }
}
