/*
 * Builds one formatter per configuration entry by asking the registered factories, in order, which
 * one accepts the entry's Type; the first match builds it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using EventsFeederImporter.Sdk.Configuration;

namespace EventsFeederImporter.Sdk.Delivery.Formatters
{
    public static class FormattersFactory
    {
        private static readonly IEnumerable<IFormatterFactory> Factories = new IFormatterFactory[]
        {
            new NoOpFormatterFactory()
        };

        public static IReadOnlyCollection<Formatter> Create(IEnumerable<FormatterConfiguration> configuration)
        {
            // The entries map in order, and an entry with no matching factory throws, so no
            // formatters are returned for the whole set.
            return configuration.Select(Create).ToArray();
        }

        private static Formatter Create(FormatterConfiguration metadata)
        {
            var factory = Factories.FirstOrDefault(x => x.CanCreate(metadata.Type));
            if (factory == null)
            {
                throw new PandaEventsFeederException(
                    string.Format(CultureInfo.InvariantCulture, Resources.NoFormatterFactoryFound, metadata.Type));
            }

            return factory.Create(metadata);
        }
    }
}
