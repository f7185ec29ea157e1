/*
 * Reads settings from the application base directory and sets up the global Serilog logger with
 * console and rolling-file sinks. It then hands control to Topshelf, which builds ImporterService
 * and sends start and stop requests to it. The logger must be set before HostFactory.Run, because
 * UseSerilog and the ImporterService constructor both read Log.Logger. Topshelf's exit code
 * becomes the process exit code.
 */
using System;
using System.IO;
using Microsoft.Extensions.CommandLineUtils;
using EventsFeederImporter.Sdk;
using EventsFeederImporter.Sdk.Configuration;
using Serilog;
using Topshelf;

namespace EventsFeederImporter.Host
{
    class Program
    {
        static int Main(string[] args)
        {
            var AppCommandLine = new CommandLineApplication(throwOnUnexpectedArg: false);
            AppCommandLine.Name = "EventImporter";
            AppCommandLine.Description = "Event Importer.";

            var configurationManager = new EventsFeederConfigurationManager(EventsFeederConfigurationManager.ConfigurationPath(AppContext.BaseDirectory));
            var configuration = configurationManager.ReadConfiguration();

            // The overall minimum level comes from TrazeLevel and filters events before any sink
            // sees them.
            Log.Logger = new LoggerConfiguration()
                                  .Enrich.FromLogContext()
                                  .MinimumLevel.Is(configuration.TrazeLevel)
                                  .WriteTo.LiterateConsole()
                                  .WriteTo.File(AppDomain.CurrentDomain.BaseDirectory + configuration.LogsPath,
                                                restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose,
                                                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                                                fileSizeLimitBytes: configuration.LogFileSizeLimitKBytes == null ? null : (long?)(configuration.LogFileSizeLimitKBytes * 1024),
                                                rollOnFileSizeLimit: true,
                                                shared: false,
                                                retainedFileCountLimit: configuration.LogRetainedFileCountLimit,
                                                rollingInterval: (RollingInterval)configuration.Interval)
                                  .CreateLogger();

            // Blocks until the service or console run ends.
            return (int)HostFactory.Run(x =>
            {
                x.SetServiceName("EventImporter");
                x.SetDisplayName("Event Importer");
                x.SetDescription("Event Importer");
                x.EnablePauseAndContinue();

                x.UseSerilog(Log.Logger);

                x.Service<ImporterService>(serviceControl =>
                {
                    // Each constructed service gets its own configuration manager, which
                    // EventsFeederBuilder uses to create the feeder.
                    serviceControl.ConstructUsing(name => new ImporterService(new EventsFeederConfigurationManager(EventsFeederConfigurationManager.ConfigurationPath(null))));

                    serviceControl.WhenStarted((service, hostControl) => service.Start(hostControl));
                    serviceControl.WhenStopped((service, hostControl) => service.Stop(hostControl));
                });
                x.RunAsLocalSystem();
            });
        }
    }
}
