/*
 * Runs the events feeder as a Topshelf service. The feeder is built once in the constructor from
 * the configuration manager. Start and Stop only launch the feeder's asynchronous start or stop
 * and return true at once, without waiting for it. If either task faults, the error is logged and
 * the host is told to stop.
 */
using EventsFeederImporter.Sdk;
using EventsFeederImporter.Sdk.Configuration;
using Serilog;
using System;
using System.Threading.Tasks;
using Topshelf;

namespace EventsFeederImporter.Host
{
	internal class ImporterService : Topshelf.ServiceControl
	{
		private readonly EventsFeederImporter.Sdk.EventsFeeder _eventsFeeder;
		private readonly ILogger _Log;

		public ImporterService(
			IEventsFeederConfigurationManager eventsFeederConfigurationManager)
		{
			_Log = Log.Logger;

			_eventsFeeder = new EventsFeederBuilder(eventsFeederConfigurationManager).Create();
		}

		public bool Start(HostControl hostControl)
		{
			_Log.PVerbose();

			// The start task is not awaited, so Topshelf treats the service as started straight
			// away; a failure shows up only in this continuation, which logs it and stops the
			// host.
			StartAsync().ContinueWith(task =>
			{
				if (task.IsFaulted)
				{
					_Log.PError(task.Exception.GetMesages());

					hostControl.Stop();
				}
			});

			return true;
		}

		public bool Stop(HostControl hostControl)
		{
			_Log.PVerbose();

			// The stop work runs in the background the same way, and a faulted stop is logged with
			// its exception before the host is stopped.
			StopAsync().ContinueWith(task =>
			{
				if (task.IsFaulted)
				{
					_Log.PError(task.Exception.GetMesages(), task.Exception);

					hostControl.Stop();
				}
			});

			return true;
		}
		private async Task StartAsync()
		{
			_Log.PVerbose();

			await _eventsFeeder.StartAsync().ConfigureAwait(false);
		}

		private async Task StopAsync()
		{
			_Log.PVerbose();

			if (_eventsFeeder != null)
			{
				await _eventsFeeder.StopAsync().ConfigureAwait(false);
			}
		}
	}
}
