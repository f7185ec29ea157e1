/*
 * Builds a NoOpFormatter for configuration entries whose type is "NoOp" in any letter case,
 * creating its channels from the same entry first.
 */
using System;
using EventsFeederImporter.Sdk.Configuration;
using EventsFeederImporter.Sdk.Delivery.Channels;

namespace EventsFeederImporter.Sdk.Delivery.Formatters
{
    public class NoOpFormatterFactory : FormatterFactory<NoOpFormatter>
    {
        #region Implementation of IFormatterFactory

        public override bool CanCreate(string type)
        {
            return "NoOp".Equals(type, StringComparison.InvariantCultureIgnoreCase);
        }

        public override Formatter Create(FormatterConfiguration metadata)
        {
            // Channels are built before the formatter because its constructor requires the
            // collection.
            var channels = ChannelsFactory.Create(metadata.Channels);
            return new NoOpFormatter(metadata.Name, channels);
        }

        #endregion
    }
}
