/*
 * Receives messages from an Azure Service Bus topic subscription and settles each according to the
 * result of a caller-supplied processor. StartAsync replaces any open client, builds a peek-lock
 * subscription client and registers a handler. The handler dead-letters over-delivered messages,
 * calls the processor, then completes, abandons or dead-letters the message. Errors the library
 * reports go to OnExceptionReceived, which for authorization and disposal errors stops the client
 * through StopAsync and then invokes the reconfiguration callback saved by StartAsync. The
 * _subscriptionClient field is shared by these paths, and StopAsync clearing it marks the client
 * as stopped on purpose.
 */
using EventsFeederImporter.Sdk.Configuration;
using Microsoft.Azure.ServiceBus;
using Microsoft.Azure.ServiceBus.Core;
using Serilog;
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace EventsFeederImporter.Sdk.ServiceBus
{
    public class AzureAzureServiceBusClient : IServiceBusClient
    {
        #region Fields
        private readonly AzureServiceBusConfiguration _configuration;
        private ProxyConfiguration _proxy;
        private readonly ILogger _log = Log.Logger;

        private Func<Task> _reconfigurationRequired;
        private ISubscriptionClient _subscriptionClient;
        #endregion

        #region Constructor
        public AzureAzureServiceBusClient(AzureServiceBusConfiguration configuration, ProxyConfiguration pObjProx)
        {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _proxy = pObjProx;
        }
        #endregion

        #region Public Methodss
        public async Task StartAsync(AzureServiceBusConnectionConfigurationBase connectionConfiguration, Func<Message, EventMessageProcessResult> messageProcessor, Func<Task> reconfigurationRequired)
        {
            _log.PVerbose();
            // Starting again closes the current client first, so the old handler stops before a
            // new one is registered.
            if (_subscriptionClient != null && !_subscriptionClient.IsClosedOrClosing)
            {
                await _subscriptionClient.CloseAsync().ConfigureAwait(false);
            }

            // Stored before the handler is registered, because OnExceptionReceived calls it as
            // soon as the library reports an authorization error.
            _reconfigurationRequired = reconfigurationRequired;

            /*Proxy Web*/
            if (_proxy != null)
            {                
                // This sets the process-wide default proxy, so it affects every WebRequest in the
                // process; a null proxy leaves the current default in place.
                WebRequest.DefaultWebProxy = _proxy.ToWebProxy();
            }

            var connectionStringBuilder = new ServiceBusConnectionStringBuilder(
                connectionConfiguration.Endpoint,
                connectionConfiguration.TopicName,
                connectionConfiguration.SharedAccessSignature,
                _configuration.transportType);

            // PeekLock keeps each message locked but on the subscription until this code settles
            // it; PrefetchCount sets how many messages the client fetches ahead of the handler.
            _subscriptionClient = new SubscriptionClient(connectionStringBuilder,
                connectionConfiguration.SubscriptionName,
                ReceiveMode.PeekLock,
                RetryPolicy.Default)
            { PrefetchCount = _configuration.PrefetchCount };

            // With AutoComplete off, the library does not complete messages on its own, so each
            // handler path must settle the message. MaxConcurrentCalls lets up to
            // MessagePumpsNumber handler calls, and so calls to messageProcessor, run at once.
            var messageHandlerOptions = new MessageHandlerOptions(OnExceptionReceived)
            {
                MaxConcurrentCalls = _configuration.MessagePumpsNumber,
                AutoComplete = false
            };

            _subscriptionClient.RegisterMessageHandler(async (message, token) =>
            {
                try
                {
                    // Returning leaves the message unsettled; its lock lapses and the service can
                    // deliver it again.
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    // A limit of zero or less turns the check off. With a limit of 3, deliveries 1
                    // to 3 are processed and the fourth, with DeliveryCount 4, is dead-lettered.
                    if (_configuration.MaxMessageDeliveryRetries > 0 && message.SystemProperties.DeliveryCount > _configuration.MaxMessageDeliveryRetries)
                    {
                        await _subscriptionClient.DeadLetterAsync(message.SystemProperties.LockToken,
                            $"[{GetType().Name}] The message {message.SystemProperties.SequenceNumber} has been sent to the dead-letter queue. Max delivery count reached").ConfigureAwait(false);

                        _log.PError($"[{GetType().Name}] The message {message.SystemProperties.SequenceNumber} has been sent to the dead-letter queue. Max delivery count reached");
                        // The throw skips processing; the catch below for this exception type logs
                        // it and returns, so the handler finishes without error.
                        throw new PandaEventsFeederException();
                    }

                    _log.PInfo($"[{GetType().Name}] Processing message {message.SystemProperties.SequenceNumber} ...");
                    var result = messageProcessor(message);

                    switch (result.Result)
                    {
                        case EventMessageResult.Success:
                            await _subscriptionClient.CompleteAsync(message.SystemProperties.LockToken).ConfigureAwait(false);
                            _log.PInfo($"[{GetType().Name}] Message {message.SystemProperties.SequenceNumber} processed successfully");
                            break;

                        case EventMessageResult.Retry:
                            // Abandoning releases the lock so the service delivers the message
                            // again with a higher DeliveryCount, which the check above eventually
                            // stops.
                            await _subscriptionClient.AbandonAsync(message.SystemProperties.LockToken).ConfigureAwait(false);
                            _log.PInfo($"[{GetType().Name}] The message {message.SystemProperties.SequenceNumber} has been returned to the queue. Reason {result.Reason }");
                            break;

                        case EventMessageResult.DeadLetter:
                            await _subscriptionClient.DeadLetterAsync(message.SystemProperties.LockToken).ConfigureAwait(false);
                            _log.PInfo($"[{GetType().Name}] The message {message.SystemProperties.SequenceNumber} has been sent to the dead-letter queue. Reason {result.Reason}");
                            break;

                        default:
                            throw new ArgumentOutOfRangeException($"Unexpected message process result: {result}");
                    }
                    _log.PInfo(result.Result.ToString());
                }
                catch (PandaEventsFeederException)
                {
                    _log.PError();
                }
                catch (Exception e)
                {
                    _log.PError(e.GetMesages(), e);
                    throw e;
                }
            }, messageHandlerOptions);

            _log.PInfo($"[{GetType().Name}] Azure Service Bus suscription ready" +
                        $"[it's listening to {$"Endpoint={connectionStringBuilder.Endpoint};EntityPath={_subscriptionClient.Path}"}]. Waiting for messages...");
        }

        public async Task StopAsync()
        {
            Log.Logger.PVerbose();
            // Works whether or not StartAsync ran: a null client is skipped, and a client already
            // closing is not closed again.
            if (_subscriptionClient != null)
            {
                if (!_subscriptionClient.IsClosedOrClosing)
                {
                    await _subscriptionClient.CloseAsync().ConfigureAwait(false);
                }

                _log.PInfo($"[{GetType().Name}] Azure Service Bus suscription stopped");
            }

            // Clearing the field tells OnExceptionReceived the stop was on purpose, so late errors
            // from the old client start no reconfiguration.
            _subscriptionClient = null;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Authorization failures and disposed-client errors stop the client and ask the owner to
        /// reconfigure, unless the client was already stopped. Every other error is logged and
        /// thrown again.
        /// </summary>
        private async Task OnExceptionReceived(ExceptionReceivedEventArgs exceptionReceivedEventArgs)
        {
            _log.PVerbose(new { exceptionReceivedEventArgs });

            // Besides the known types, any exception whose type name contains "Unauthorized" is
            // treated as an authorization failure.
            if (exceptionReceivedEventArgs.Exception is UnauthorizedAccessException ||
                exceptionReceivedEventArgs.Exception is UnauthorizedException ||
                exceptionReceivedEventArgs.Exception is ObjectDisposedException ||
                exceptionReceivedEventArgs.Exception.GetType().Name.Contains("Unauthorized"))
            {
                // A client that StopAsync closed or cleared was stopped on purpose, so its errors
                // start nothing again.
                if (_subscriptionClient == null || _subscriptionClient.IsClosedOrClosing)
                {
                    return;
                }

                if (exceptionReceivedEventArgs.Exception is ObjectDisposedException)
                {
                    _log.PInfo($"[{GetType().Name}] Azure Service Bus client disposed. Reconfiguring...");
                }

                _log.PInfo($"[{GetType().Name}] Azure Service Bus unauthorized error. Reconfiguring...");
                // Stopping first closes the failing client and clears the field, so errors it
                // still raises are ignored by the guard above before the callback builds a new
                // connection.
                await StopAsync().ConfigureAwait(false);

                await _reconfigurationRequired().ConfigureAwait(false);
            }
            else
            {
                _log.PError($"Message handler encountered an exception. [{exceptionReceivedEventArgs.Exception.GetType().Name}] {exceptionReceivedEventArgs.Exception.GetMesages()}");
                _log.PError("EX", exceptionReceivedEventArgs.Exception);
                throw new PandaEventsFeederException(Resources.ErrorReceivingServiceBusMessages, exceptionReceivedEventArgs.Exception);
            }
        }
        #endregion
    }
}
