/*
 * Factory for the type name "NoOp" that builds the channels from the same configuration entry and
 * wraps them in a NoOpFormatter.
 */
using EventsFeederImporter.Sdk.Configuration;
using EventsFeederImporter.Sdk.Delivery.Channels;
using System;

namespace EventsFeederImporter.Sdk.Delivery.Formatters
{
   public class NoOpFormatterFactory : FormatterFactory<NoOpFormatter>
   {
      public override bool CanCreate(string type)
      {
         // Example: "noop", "NOOP" and "NoOp" all match; a null type does not.
         return "NoOp".Equals(type, StringComparison.InvariantCultureIgnoreCase);
      }

      public override Formatter Create(FormatterConfiguration metadata)
      {
         var channels = ChannelsFactory.Create(metadata.Channels);
         return new NoOpFormatter(metadata.Name, channels);
      }
   }
}
