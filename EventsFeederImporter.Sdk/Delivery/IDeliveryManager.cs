using Microsoft.Azure.ServiceBus;

namespace EventsFeederImporter.Sdk.Delivery
{
    /// <summary>
    /// Decides per bus message whether it is completed, retried or dead-lettered.
    /// </summary>
    public interface IDeliveryManager
    {
        /// <summary>
        /// Processes the message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns>A value indicating how to resolve the message.</returns>
        EventMessageProcessResult ProcessMessage(Message message);
    }
}
