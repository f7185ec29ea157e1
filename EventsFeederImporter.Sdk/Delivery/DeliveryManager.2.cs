/*
 * Delivers one Service Bus message. The extractor turns its body into event lines, then every
 * configured formatter receives the same events and passes them to its channels. The message
 * counts as delivered when at least one formatter reports success. If none does, including when no
 * formatters are configured, the result asks for a retry. When the extractor returns no events,
 * its own result, such as a dead-letter, is passed back unchanged.
 */
using EventsFeederImporter.Sdk.Configuration;
using Microsoft.Azure.ServiceBus;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EventsFeederImporter.Sdk.Delivery
{
    public class DeliveryManager : IDeliveryManager
    {
        #region Fields
        private readonly ILogger _log = Log.Logger;
        private readonly IMessageEventsExtractor _messageEventsExtractor;
        private readonly IReadOnlyCollection<Formatters.Formatter> _formatters;
        #endregion

        #region Constructor
        public DeliveryManager(IMessageEventsExtractor messageEventsExtractor, IReadOnlyCollection<Formatters.Formatter> formatters)
        {
            _messageEventsExtractor = messageEventsExtractor ?? throw new ArgumentNullException(nameof(messageEventsExtractor));
            _formatters = formatters ?? throw new ArgumentNullException(nameof(formatters));
        }
        #endregion

        #region Implementation of IDeliveryManager

        public EventMessageProcessResult ProcessMessage(Message message)
        {
            Log.Logger.PVerbose();
            if (message == null)
            {
                Log.Logger.PError(nameof(ArgumentNullException));
                throw new ArgumentNullException(nameof(message));
            }
            _log.PInfo($"[{GetType().Name}] Delivering message {message.SystemProperties.SequenceNumber}...");

            var (events, response) = _messageEventsExtractor.GetEventsFromMessage(message);

            if (events == null)
            {
                return response;
            }

            // ToArray runs every formatter before Any checks them, so later formatters still
            // receive the events after an earlier one succeeds; without it Any would stop at the
            // first success.
            if (_formatters.Select(f => f.ProcessEvents(events)).ToArray().Any(x => x.IsSuccess))
            {
                return EventMessageProcessResult.Success();
            }
            
            return EventMessageProcessResult.Retry("Unable to deliver the events to any channel");
        }
        #endregion
    }
}
