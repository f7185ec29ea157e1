/*
 * Holds the Service Bus receive settings read from JSON. These are the transport type written as
 * an enum name, the delivery retries with a default of -1, a prefetch count of 20 and a number of
 * message pumps that is kept within the processor count.
 */
using Microsoft.Azure.ServiceBus;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace EventsFeederImporter.Sdk.Configuration
{
    public class AzureServiceBusConfiguration
    {
        private int _messagePumpsNumber;

        [JsonProperty("TransportType")]
        [JsonConverter(typeof(StringEnumConverter))]
        public TransportType transportType { get; set; }

        public int MaxMessageDeliveryRetries { get; set; } = -1;

        public int PrefetchCount { get; set; } = 20;

        public int MessagePumpsNumber
        {
            get => _messagePumpsNumber;
            set
            {
                // Any value at or below zero, or above the processor count, becomes the processor
                // count. With 8 processors, 0 and 12 both give 8, while 4 stays 4. Until the
                // setter runs, the getter returns 0.
                if (value <= 0 || value > System.Environment.ProcessorCount)
                {
                    _messagePumpsNumber = System.Environment.ProcessorCount;
                }
                else
                {
                    _messagePumpsNumber = value;
                }
            }
        }
    }
}
