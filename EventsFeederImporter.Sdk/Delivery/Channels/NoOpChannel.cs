/*
 * Channel that accepts every batch and discards it; it always reports success unless the base
 * policy intervenes.
 */
using System;
using System.Collections.Generic;

namespace EventsFeederImporter.Sdk.Delivery.Channels
{
    public class NoOpChannel : Channel
    {
        private readonly Serilog.ILogger _log = Serilog.Log.Logger;
        public NoOpChannel(string name) : base(name)
        {
        }
        public override void TraceConfiguration()
        {
            _log.PInfo($"    Channel: [{Name}] of type [{this.GetType().Name}]");
        }
        /// <summary>
        /// Empty on purpose: discarding events is this channel's whole behaviour.
        /// </summary>
        protected override void DeliverEventsCore(IReadOnlyCollection<string> events)
        {
        }
    }
}
