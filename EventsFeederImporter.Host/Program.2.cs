/*
 * Reads the feeder configuration from the application's base directory and builds the global
 * Serilog logger from it, writing to the console and to a file. It then runs the importer as a
 * Topshelf service and returns Topshelf's exit code as the process exit code. Log.Logger must be
 * assigned before HostFactory.Run, because both the host and ImporterService take the logger from
 * it.
 */
using EventsFeederImporter.Sdk;
using EventsFeederImporter.Sdk.Configuration;
using Microsoft.Extensions.CommandLineUtils;
using Serilog;
using Serilog.Sinks.File;
using System;
using Topshelf;

namespace EventsFeederImporter.Host
{
	internal class Program
	{
		private static int Main(string[] args)
		{
			var app = new CommandLineApplication(throwOnUnexpectedArg: false)
			{
				Name = "EventImporter",
				Description = "Event Importer.",
			};

			var configuration = new EventsFeederConfigurationManager(EventsFeederConfigurationManager.ConfigurationPath(AppContext.BaseDirectory)).ReadConfiguration();

			Log.Logger = new LoggerConfiguration()
				.Enrich.FromLogContext()
				.MinimumLevel.Is(configuration.TrazeLevel)
				.WriteTo.LiterateConsole()
				.WriteTo.File(
					path: AppDomain.CurrentDomain.BaseDirectory + configuration.LogsPath,
					outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
					fileSizeLimitBytes: configuration.LogFileSizeLimitKBytes * 1024,
					rollOnFileSizeLimit: false,
					retainedFileCountLimit: configuration.LogRetainedFileCountLimit,
					rollingInterval: (RollingInterval)configuration.Interval,
					shared: true)
				.CreateLogger();

			return (int)HostFactory.Run(x =>
			{
				x.SetServiceName("Event Importer");
				x.SetDisplayName("Event Importer");
				x.SetDescription("Event Importer");

				x.EnablePauseAndContinue();

				x.UseSerilog(Log.Logger);

				x.Service<ImporterService>(serviceControl =>
				{
					// The service builds its own configuration manager from a path computed with
					// null, not from the base directory used for the logger's configuration.
					serviceControl.ConstructUsing(name => new ImporterService(new EventsFeederConfigurationManager(EventsFeederConfigurationManager.ConfigurationPath(null))));

					serviceControl.WhenStarted((service, hostControl) => service.Start(hostControl));

					serviceControl.WhenStopped((service, hostControl) => service.Stop(hostControl));
				});

				x.RunAsLocalSystem();
			});
		}
	}
}
