using System;
using System.Collections.Generic;
using Serilog;

namespace EventsFeederImporter.Sdk.Delivery.Channels {
    /// <summary>
    /// A <see cref="Channel"/> that does nothing.
    /// </summary>
    public class NoOpChannel:Channel {
        private readonly ILogger _log = Serilog.Log.Logger;
        /// <summary>
        /// Initializes a new <see cref="NoOpChannel"/> using a specific name.
        /// </summary>
        /// <param name="name"></param>
        public NoOpChannel(string name):base(name) {

        }

        /// <summary>
        /// Writes the channel configuration.
        /// </summary>
        public override void TraceConfiguration() {
            _log.PInfo($"    Channel: [{Name}] of type [{GetType().Name}]");
        }

        /// <summary>
        /// Doesn't do anything.
        /// </summary>
        protected override void DeliverEventsCore(IReadOnlyCollection<string> events) {
            // Nothing to do... No OP
        }
    }

    /// <summary>
    /// A <see cref="ChannelFactory{TChannel}"/> that creates <see cref="NoOpChannel"/> instances.
    /// </summary>
    public class NoOpChannelFactory:ChannelFactory<NoOpChannel> {
        /// <summary>
        /// Indicates whether the current <see cref="ChannelFactory"/> can create instances
        /// of a specific channel type.
        /// </summary>
        public override bool CanCreate(string type) {
            // Matches "NoOp" in any casing; the metadata passed to Create is ignored.
            return "NoOp".Equals(type,StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Creates a new <see cref="NoOpChannel"/> using a specific name and metadata.
        /// </summary>
        public override Channel Create(string name, Newtonsoft.Json.Linq.JToken metadata) {            
            // The channel still runs through the base circuit breaker, but it never fails because
            // delivery does nothing.
            return new NoOpChannel(name);
        }
    }
}
