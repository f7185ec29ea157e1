/*
 * Turns a list of channel configurations into live channels. For each entry it asks a fixed list
 * of factories, in order, whether one of them handles the entry's Type. The first one that does
 * receives the name and raw JSON settings. An entry that no factory accepts aborts the whole call
 * with an exception, while a factory that returns null just drops that entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EventsFeederImporter.Sdk.Configuration;
using EventsFeederImporter.Sdk.Delivery.Channels.Kafka;
using EventsFeederImporter.Sdk.Delivery.Channels.LocalDisk;

namespace EventsFeederImporter.Sdk.Delivery.Channels
{
    public static class ChannelsFactory
    {
        /// <summary>
        /// The order matters because FirstOrDefault picks the first factory whose CanCreate
        /// matches.
        /// </summary>
        private static readonly IEnumerable<IChannelFactory> Factories = new IChannelFactory[]
        {
            new NoOpChannelFactory(),
            new LocalDiskChannelFactory(), 
            new KafkaQueueChannelFactory(),
            new Syslog.SyslogChannelFactory(),
        };

        public static IReadOnlyCollection<Channel> Create(IEnumerable<ChannelConfiguration> channels)
        {
            Serilog.Log.Logger.PVerbose();
            // The result is materialised with ToArray, so every factory runs, and any
            // configuration error shows up, right here rather than on later enumeration.
            return channels
                .Select(Create)
                .Where(x => x != null)
                .ToArray();
        }

        private static Channel Create(ChannelConfiguration metadata)
        {
            Serilog.Log.Logger.PVerbose();
            // Each factory compares case-insensitively against a single literal, so "noop", "NOOP"
            // and "NoOp" all pick the NoOp factory.
            var factory = Factories.FirstOrDefault(x => x.CanCreate(metadata.Type));
            if (factory == null)
            {
                Serilog.Log.Logger.PError(nameof(PandaEventsFeederException));
                throw new PandaEventsFeederException(string.Format(
                    CultureInfo.InvariantCulture,
                    Resources.NoChannelFactoryFound,
                    metadata.Type));
            }
            Serilog.Log.Logger.PVerbose(new { metadata.Name, metadata.Configuration });
            return factory.Create(metadata.Name, metadata.Configuration);
        }
    }
}
