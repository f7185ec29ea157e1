using System.Collections.Generic;
using Microsoft.Azure.ServiceBus;

namespace EventsFeederImporter.Sdk.Delivery
{
    /// <summary>
    /// Splits one bus message into individual event strings, reporting whether parsing succeeded.
    /// </summary>
    public interface IMessageEventsExtractor
    {
        /// <summary>
        /// Gets the events from specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns>A tuple containing the extracted event messages and processing result.</returns>
        (IReadOnlyCollection<string> Events, EventMessageProcessResult EventMessageProcessResult) GetEventsFromMessage(Microsoft.Azure.ServiceBus.Message message);
    }
}
