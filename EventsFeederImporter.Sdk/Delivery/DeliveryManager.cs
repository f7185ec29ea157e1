/*
 * Turns one bus message into a settlement decision. The extractor splits the body into events,
 * every configured formatter processes them, and the message counts as delivered if at least one
 * formatter reports success. An extraction failure returns the extractor's own result, and when no
 * formatter succeeds the message is retried.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EventsFeederImporter.Sdk.Delivery.Formatters;
using Microsoft.Azure.ServiceBus;
using Serilog;
using static System.Traze;

namespace EventsFeederImporter.Sdk.Delivery
{
   public class DeliveryManager : IDeliveryManager
   {
      private readonly IMessageEventsExtractor _messageEventsExtractor;
      private readonly IReadOnlyCollection<Formatter> _formatters;

      private readonly ILogger _log = Log.Logger;

      public DeliveryManager(IMessageEventsExtractor messageEventsExtractor, IReadOnlyCollection<Formatter> formatters)
      {
         _messageEventsExtractor = messageEventsExtractor ?? throw new ArgumentNullException(nameof(messageEventsExtractor));
         _formatters = formatters ?? throw new ArgumentNullException(nameof(formatters));
      }

      public EventMessageProcessResult ProcessMessage(Message message)
      {
         PVerbose(Log.Logger);

         if (message == null)
         {
            PError(Log.Logger, nameof(ArgumentNullException));
            throw new ArgumentNullException(nameof(message));
         }

         PInfo(_log, $"[{GetType().Name}] Delivering message {message.SystemProperties.SequenceNumber}...");

         // From the shown extractor, null events always come with a dead-letter result, and
         // non-null events with a null result.
         var (events, processResult) = _messageEventsExtractor.GetEventsFromMessage(message);
         if (events == null)
         {
            return processResult;
         }

         // ToArray makes every formatter run before Any is checked, so all of them receive the
         // events even after one succeeds; with no formatters the message is always retried.
         if (_formatters.Select(f => f.ProcessEvents(events)).ToArray().Any(x => x.IsSuccess))
         {
            return EventMessageProcessResult.Success();
         }

         return EventMessageProcessResult.Retry("Unable to deliver the events to any channel");
      }
   }
}
