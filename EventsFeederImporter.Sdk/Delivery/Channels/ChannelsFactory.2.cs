using EventsFeederImporter.Sdk.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using Serilog;
using EventsFeederImporter.Sdk.Delivery.Channels.Kafka;
using EventsFeederImporter.Sdk.Delivery.Channels.LocalDisk;

namespace EventsFeederImporter.Sdk.Delivery.Channels {
    /// <summary>
    /// Builds channels using a preconfigured set of factories.
    /// </summary>
    public static class ChannelsFactory {
        /// <summary>
        /// Gets the set of factories that will be used to build the channels.
        /// </summary>
        private static readonly IEnumerable<IChannelFactory> Factories=new IChannelFactory[] {new NoOpChannelFactory(),
                                                                                              new LocalDiskChannelFactory(),
                                                                                              new KafkaQueueChannelFactory(),
                                                                                              new Syslog.SyslogChannelFactory()};

        /// <summary>
        /// Creates a set of channels according to a collection channel metadata.
        /// </summary>
        public static IReadOnlyCollection<Channel> Create(IEnumerable<ChannelConfiguration> channels) {
            Log.Logger.PVerbose();
            // Nulls are dropped so a factory may return null to skip a channel without failing the
            // rest.
            return channels.Select(Create).Where(x=>x!=null).ToArray();
        }

        private static Channel Create(ChannelConfiguration metadata) {
            Log.Logger.PVerbose();
            // The first matching factory wins, so the order of Factories decides which factory
            // handles a type that several could accept.
            var factory=Factories.FirstOrDefault(x=>x.CanCreate(metadata.Type));
            if(factory is null) {
                Log.Logger.PError("PandaEventsFeederException");
                // An unknown channel type aborts the whole Create call; no channels are returned,
                // not even the valid ones.
                throw new PandaEventsFeederException(string.Format(System.Globalization.CultureInfo.InvariantCulture,Resources.NoChannelFactoryFound,metadata.Type));
            }
            Log.Logger.PVerbose(new { metadata.Name, metadata.Configuration });
            return factory.Create(metadata.Name,metadata.Configuration);
        }
    }
}
