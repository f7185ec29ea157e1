/*
 * Builds the formatter list from configuration by asking each registered factory in turn whether
 * it handles the configured type and using the first that does. Only the no-op factory is
 * registered, so any other type name throws.
 */
using System;
using System.Collections.Generic;
using EventsFeederImporter.Sdk.Configuration;
using System.Linq;
using EventsFeederImporter.Sdk.Delivery.Formatters;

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
         // ToArray builds all formatters right away, so one unknown type throws here and no
         // partial list is returned; an empty configuration gives an empty list.
         return configuration.Select(Create).ToArray();
      }

      private static Formatter Create(FormatterConfiguration metadata)
      {
         var factory = Factories.FirstOrDefault(x => x.CanCreate(metadata.Type));
         if (factory == null)
         {
            throw new PandaEventsFeederException(string.Format(System.Globalization.CultureInfo.InvariantCulture, Resources.NoFormatterFactoryFound, metadata.Type));
         }

         return factory.Create(metadata);
      }
   }
}
