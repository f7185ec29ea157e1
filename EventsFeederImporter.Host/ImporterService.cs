/*
 * Runs the events feeder as a Topshelf-controlled service whose start and stop calls return at
 * once while the feeder's own asynchronous start or stop carries on in the background. The feeder
 * is built once, in the constructor, from the configuration manager passed in. Start and Stop each
 * attach a continuation that logs a faulted task and then asks the host to stop the service. A
 * fault is only seen in that continuation, never by Topshelf's original call.
 */
using System;
using System.Threading.Tasks;
using EventsFeederImporter.Sdk;
using EventsFeederImporter.Sdk.Configuration;
using Serilog;
using Topshelf;

namespace EventsFeederImporter.Host
{
    class ImporterService : ServiceControl
    {
        readonly EventsFeeder _eventsFeeder;
        private readonly ILogger _Log;

        public ImporterService(IEventsFeederConfigurationManager eventsFeederConfigurationManager)
        {
            _Log = Log.Logger;
            // Built during construction, so a feeder that cannot be created fails when Topshelf
            // constructs the service, before Start runs.
            _eventsFeeder = new EventsFeederBuilder(eventsFeederConfigurationManager).Create();
        }

        #region ServiceControl Members
        public bool Start(HostControl hostControl)
        {
            _Log.PVerbose();

            // Not awaited, so Topshelf treats the service as started even while the feeder is
            // still starting.
            StartAsync()
                .ContinueWith(task =>
                {
                    if (task.IsFaulted)
                    {
                        _Log.PError(task.Exception.GetMesages());
                        hostControl.Stop();
                    }
                });

            // Always true, whatever happens later in StartAsync.
            return true;
        }
        public bool Stop(HostControl hostControl)
        {
            _Log.PVerbose();

            StopAsync()
                .ContinueWith(task =>
                {
                    if (task.IsFaulted)
                    {
                        _Log.PError(task.Exception.GetMesages(), task.Exception);
                        hostControl.Stop();
                    }
                });

            return true;
        }
        #endregion

        private async Task StartAsync()
        {
            _Log.PVerbose();

            await _eventsFeeder.StartAsync()
                               .ConfigureAwait(false);
        }
        private async Task StopAsync()
        {
            _Log.PVerbose();

            // When the feeder field is null, the stop is skipped and the task still completes
            // without fault.
            if (_eventsFeeder != null)
            {
                await _eventsFeeder.StopAsync()
                                   .ConfigureAwait(false);
            }
        }
    }
}
