/*
 * Builds the agent's command line. With no subcommand it runs a long-lived host holding the
 * agent's workers. The 'check' command, and on Windows 'install', 'start' and 'stop', each build a
 * short-lived host with one worker. Every host first gets AddSharedHostSettings for the common
 * services, configuration and logging, and the single-command hosts then add
 * AddSingleCommandHostSettings for compact console output. Workers signal failure by setting
 * Environment.ExitCode, which the root host's ApplicationStopped callback copies into the
 * invocation result and, under a Windows service, turns into a crash.
 */
using System.CommandLine;
using System.CommandLine.Builder;
using System.CommandLine.Hosting;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;
using BriteNor.BCOP.Agent.InfoProviders;
using BriteNor.BCOP.Agent.Workers;
using BriteNor.BCOP.Common.InfoProviders;
using BriteNor.BCOP.Communication;
using BriteNor.BCOP.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BriteNor.BCOP.Agent;

public static class Program
{
    /// <summary>
    /// Used as the root command description and as the Windows event log source name, so log
    /// entries appear under this text.
    /// </summary>
    private static string ApplicationName => "BCOP Management Agent";

    public static Task Main(string[] args)
    {
        var rootCommand = new RootCommand(ApplicationName)
        {
            Handler = CommandHandler.Create(async (InvocationContext context) =>
            {
                var host = Host.CreateDefaultBuilder(args)
                    .AddSharedHostSettings()
                    .UseWindowsService(options =>
                    {
                        // The service name comes from the same AgentInfoProvider that is
                        // registered as IBcopClientInfoProvider in AddSharedHostSettings, so the
                        // service is named as the workers report themselves.
                        options.ServiceName = new AgentInfoProvider().Name;
                    })
                    .ConfigureServices((hostContext, services) =>
                    {
                        // Hosted services are started in the order they are registered here, so
                        // the startup info worker is started before registration, task execution
                        // and cleanup.
                        services.AddHostedService<StartupInfoWorker>();
                        services.AddHostedService<RegistrationWorker>();
                        services.AddHostedService<TaskExecutionWorker>();
                        services.AddHostedService<JobWorkdirCleanupWorker>();
                        services.AddBcopAgentTasks();
                    })
                    .Build();

                var lifetime = host.Services
                    .GetRequiredService<IHostApplicationLifetime>();

                lifetime.ApplicationStopped.Register(() =>
                {
                    // Workers set Environment.ExitCode when they fail, for example
                    // JobWorkdirCleanupWorker sets 1 before rethrowing, so a zero here means a
                    // normal stop that needs no extra handling.
                    var exitCode = Environment.ExitCode;
                    if (exitCode == 0)
                        return;

                    // This becomes the result of the command-line invocation that Main returns.
                    context.ExitCode = exitCode;

                    // Hack to propagate exit code when running as Windows Service
                    if (OperatingSystem.IsWindows() &&
                        host.Services.GetService<IHostLifetime>() is Microsoft.Extensions.Hosting.WindowsServices.WindowsServiceLifetime windowsServiceLifetime)
                    {
                        windowsServiceLifetime.ExitCode = exitCode;
                        // The exit code is stored on the service lifetime first, because FailFast
                        // ends the process at once, without further shutdown.
                        Environment.FailFast("Crash the service to trigger Service Recovery.");
                    }
                });

                // Runs until the host is stopped, either by the service manager or by a failing
                // worker.
                await host.RunAsync();
            })
        };

        rootCommand.AddCommand(new Command("check", "Check connection to server")
        {
            Handler = CommandHandler.Create(async () =>
            {
                // Unlike the root host, this one is not bound to a Windows service lifetime and
                // runs as a console application.
                var host = Host.CreateDefaultBuilder(args)
                    .AddSharedHostSettings()
                    .AddSingleCommandHostSettings()
                    .ConfigureServices((hostContext, services) =>
                    {
                        services.AddHostedService<CheckConnectionWorker>();
                    });

                // RunConsoleAsync returns once CheckConnectionWorker calls StopApplication after
                // its single check.
                await host.RunConsoleAsync();
            })
        });

        // install, start and stop are registered only on Windows, so on other systems the parser
        // treats them as unknown commands.
        if (OperatingSystem.IsWindows())
        {
            rootCommand.AddCommand(new Command("install", "Install as service")
            {
                Handler = CommandHandler.Create(async () =>
                {
                    var host = Host.CreateDefaultBuilder(args)
                        .AddSharedHostSettings()
                        .AddSingleCommandHostSettings()
                        .ConfigureServices((hostContext, services) =>
                        {
                            services.AddHostedService<ServiceInstallWorker>();
                        });

                    await host.RunConsoleAsync();
                })
            });
            
            rootCommand.AddCommand(new Command("start", "Start service")
            {
                Handler = CommandHandler.Create(async () =>
                {
                    var host = Host.CreateDefaultBuilder(args)
                        .AddSharedHostSettings()
                        .AddSingleCommandHostSettings()
                        .ConfigureServices((hostContext, services) =>
                        {
                            services.AddHostedService<ServiceStartWorker>();
                        });

                    await host.RunConsoleAsync();
                })
            });
            
            rootCommand.AddCommand(new Command("stop", "Stop service")
            {
                Handler = CommandHandler.Create(async () =>
                {
                    var host = Host.CreateDefaultBuilder(args)
                        .AddSharedHostSettings()
                        .AddSingleCommandHostSettings()
                        .ConfigureServices((hostContext, services) =>
                        {
                            services.AddHostedService<ServiceStopWorker>();
                        });

                    await host.RunConsoleAsync();
                })
            });
        }

        // UseDefaults adds the standard help, version and parse-error handling around the commands
        // defined above.
        var cli = new CommandLineBuilder(rootCommand)
            .UseDefaults()
            .UseHost(host =>
            {
            })
            .Build();

        return cli.InvokeAsync(args);
    }

    /// <summary>
    /// Every host in this file starts from these settings. Configuration comes from the host
    /// context that CreateDefaultBuilder fills in, so the communication and services options are
    /// bound from it.
    /// </summary>
    private static IHostBuilder AddSharedHostSettings(this IHostBuilder hostBuilder)
    {
        return hostBuilder
            .ConfigureServices((hostContext, services) =>
            {
                services.AddBcopServices();
                services.AddBcopCommunication();
                services.AddSingleton<IBcopClientInfoProvider, AgentInfoProvider>();

                var configuration = hostContext.Configuration;
                services.AddCommunicationConfiguration(configuration);
                services.AddServicesConfiguration(configuration);
            })
            .ConfigureLogging(builder =>
            {
                builder.AddSimpleConsole(options =>
                {
                });

                // See: https://github.com/dotnet/runtime/issues/47303
                if (OperatingSystem.IsWindows())
                {
                    // Event log output is added only on Windows, with the application name as its
                    // source.
                    builder.AddEventLog(settings =>
                    {
                        if (OperatingSystem.IsWindows())
                            settings.SourceName = ApplicationName;
                    });
                }
            });
    }

    /// <summary>
    /// Applied after AddSharedHostSettings, so these console options add to the shared ones. Each
    /// line gets a time prefix such as "14:03:07.125 ", and the Microsoft.Hosting.Lifetime filter
    /// keeps the host's start and stop info messages out of a one-shot command's output.
    /// </summary>
    private static IHostBuilder AddSingleCommandHostSettings(this IHostBuilder hostBuilder)
    {
        return hostBuilder
            .ConfigureLogging(builder =>
            {
                builder.AddSimpleConsole(options =>
                {
                    options.SingleLine = true;
                    options.TimestampFormat = "HH:mm:ss.fff ";
                });

                builder.AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Warning);
            });
    }
}
