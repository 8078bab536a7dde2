/*
 * Entry point that parses the command line and, only if parsing succeeds, builds and runs a
 * generic host that can run as a Windows service and logs through log4net. The parsed config and
 * the collector components are registered for dependency injection, with CollectorService as the
 * hosted loop.
 */
using norvaDex.Collector;
using norvaDex.Collector.Data;
using norvaDex.Collector.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.IO;

namespace norvaDex
{
    class Program
    {
        static void Main(string[] args)
        {
            var parser = new CmdLineParamsParser();
            if (parser.TryParseParams(args, out var config))
            {
                var host = CreateHostBuilder(config).Build();
                var collector = host.Services.GetRequiredService<IProcessFileActivityProvider>();
                // The provider is registered as a singleton, so Ctrl+C stops the same instance
                // that CollectorService started.
                Console.CancelKeyPress += (sender, e) => collector.Stop();
                host.Run();
            }
        }


        static IHostBuilder CreateHostBuilder(CollectorConfig config)
        {
            return Host.CreateDefaultBuilder()
                .UseWindowsService()
                .ConfigureLogging(
                    (hostContext,
                     logging) =>
                    {
                        logging.ClearProviders();
                        // log4net.config is read from the executable's folder rather than from the
                        // working directory.
                        logging.AddLog4Net(Path.Combine(Path.GetDirectoryName(Environment.ProcessPath), "log4net.config"));
                    }
                    )
                .ConfigureServices((context, services) =>
                {
                    // The instance parsed from the command line is registered as is, so every
                    // consumer shares those settings.
                    services.AddSingleton(config);
                    services.AddTransient<ICollector, Collector.Collector>();
                    services.AddSingleton<IProcessFileActivityProvider, ProcessFileActivityProvider>();
                    services.AddTransient<IDisksStateProvider, DisksStateProvider>();
                    services.AddTransient<ISummaryWriter, SummaryWriter>();
                    services.AddTransient<IProcessFileActivityFilterer, ProcessFileActivityFilterer>();
                    services.AddHostedService<CollectorService>();
                });


        }
    }
}
