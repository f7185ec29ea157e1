/*
 * Declares starting a Service Bus client with a connection configuration, a message processor
 * callback returning an EventMessageProcessResult, and an async reconfiguration callback, and
 * stopping it.
 */
using System;
using System.Threading.Tasks;
using EventsFeederImporter.Sdk.Configuration;
using EventsFeederImporter.Sdk.Delivery;

namespace EventsFeederImporter.Sdk.ServiceBus
{
    public interface IServiceBusClient
    {
        Task StartAsync(
            AzureServiceBusConnectionConfigurationBase configuration,
            Func<Microsoft.Azure.ServiceBus.Message, EventMessageProcessResult> messageProcessor,
            Func<Task> reconfigurationRequired);

        Task StopAsync();
    }
}
