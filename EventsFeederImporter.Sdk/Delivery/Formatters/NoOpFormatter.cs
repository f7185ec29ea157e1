/*
 * Formatter that hands events to its channels unchanged.
 */
using System.Collections.Generic;
using EventsFeederImporter.Sdk.Delivery.Channels;
using Serilog;

namespace EventsFeederImporter.Sdk.Delivery.Formatters
{
   using static System.Traze;

   public class NoOpFormatter : Formatter
   {
      private readonly ILogger _log = Log.Logger;

      public NoOpFormatter(string name, IReadOnlyCollection<Channel> channels) : base(name, channels)
      {
      }

      /// <summary>
      /// Reports its own name and type, then calls each channel's TraceConfiguration in order.
      /// </summary>
      public override void TraceConfiguration()
      {
         PInfo(_log, $"  Formatter: [{Name}] of type [{GetType().Name}]");
         foreach (var channel in Channels)
         {
            channel.TraceConfiguration();
         }
      }

      protected override IReadOnlyCollection<string> FormatEvents(IReadOnlyCollection<string> events)
      {
         PInfo(_log, $"  [{Name}]-[{GetType().Name}] Start formatting events...");
         // The same collection it was given is returned, so channels receive exactly the extracted
         // lines.
         return events;
      }
   }
}
