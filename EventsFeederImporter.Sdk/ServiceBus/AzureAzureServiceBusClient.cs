/*
 * Connects to a message-bus topic subscription in peek-lock mode and runs a message pump. The pump
 * hands each received message to a caller-supplied processor, then settles it by completing,
 * abandoning or dead-lettering it according to the returned result. StartAsync closes any previous
 * subscription client before building a new one, so calling it again reconnects, and StopAsync
 * closes and drops the client. Authorization and disposed-client errors raised by the pump of a
 * client that was not stopped lead to StopAsync followed by the reconfiguration callback that the
 * last StartAsync stored, so StartAsync must have run before such an error can be handled.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using EventsFeederImporter.Sdk.Configuration;
using Microsoft.Azure.ServiceBus;
using Serilog;

namespace EventsFeederImporter.Sdk.ServiceBus
{
   using static System.Traze;

   public class AzureAzureServiceBusClient : IServiceBusClient
   {
      private readonly AzureServiceBusConfiguration _configuration;
      /// <summary>
      /// Optional; when non-null it is installed as the process-wide default web proxy on every
      /// start.
      /// </summary>
      private ProxyConfiguration _proxy;

      private readonly ILogger _log = Log.Logger;

      /// <summary>
      /// Set by StartAsync and invoked by OnExceptionReceived; it stays null until StartAsync has
      /// run.
      /// </summary>
      private Func<Task> _reconfigurationRequired;
      /// <summary>
      /// Replaced on every start and set to null by StopAsync; both the message handler and
      /// OnExceptionReceived read this field.
      /// </summary>
      private ISubscriptionClient _subscriptionClient;

      public AzureAzureServiceBusClient(AzureServiceBusConfiguration configuration, ProxyConfiguration pObjProx)
      {
         _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
         _proxy = pObjProx;
      }

      public async Task StartAsync(AzureServiceBusConnectionConfigurationBase connectionConfiguration, Func<Message, EventMessageProcessResult> messageProcessor, Func<Task> reconfigurationRequired)
      {
         PVerbose(_log);
         // Closing the old client first stops its pump, so after a restart only one pump receives
         // from the subscription.
         if (_subscriptionClient != null && !_subscriptionClient.IsClosedOrClosing)
         {
            await _subscriptionClient.CloseAsync().ConfigureAwait(false);
         }

         _reconfigurationRequired = reconfigurationRequired;

         if (_proxy != null)
         {
            WebRequest.DefaultWebProxy = _proxy.ToWebProxy();
         }

         // Endpoint, topic, subscription and shared access signature come from the per-call
         // connection settings, while transport type, prefetch count and pump concurrency come
         // from the configuration fixed in the constructor.
         var connectionStringBuilder = new ServiceBusConnectionStringBuilder(connectionConfiguration.Endpoint, connectionConfiguration.TopicName, connectionConfiguration.SharedAccessSignature, _configuration.transportType);
         // PeekLock locks each message without removing it until it is explicitly completed,
         // abandoned or dead-lettered below; PrefetchCount lets the client fetch that many
         // messages ahead of the handler.
         _subscriptionClient = new SubscriptionClient(connectionStringBuilder, connectionConfiguration.SubscriptionName, ReceiveMode.PeekLock, RetryPolicy.Default)
         {
            PrefetchCount = _configuration.PrefetchCount
         };

         // AutoComplete is off because the handler settles every message itself from the
         // processor's result; MaxConcurrentCalls sets how many messages are handled in parallel.
         var options = new MessageHandlerOptions(OnExceptionReceived)
         {
            MaxConcurrentCalls = _configuration.MessagePumpsNumber,
            AutoComplete = false
         };

         _subscriptionClient.RegisterMessageHandler(async (message, token) =>
         {
            try
            {
               // Returning here leaves the message unsettled, so the bus delivers it again later.
               if (token.IsCancellationRequested)
               {
                  return;
               }

               // A zero or negative MaxMessageDeliveryRetries turns this check off. Example: with
               // a limit of 3, a message on its fourth delivery (DeliveryCount 4) is dead-lettered
               // without reaching the processor, and the exception thrown next is caught by the
               // first catch below.
               if (_configuration.MaxMessageDeliveryRetries > 0 && message.SystemProperties.DeliveryCount > _configuration.MaxMessageDeliveryRetries)
               {
                  await _subscriptionClient.DeadLetterAsync(message.SystemProperties.LockToken, $"[{GetType().Name}] The message {message.SystemProperties.SequenceNumber} has been sent to the dead-letter queue. Max delivery count reached").ConfigureAwait(false);
                  PError(_log, $"[{GetType().Name}] The message {message.SystemProperties.SequenceNumber} has been sent to the dead-letter queue. Max delivery count reached");
                  throw new PandaEventsFeederException();
               }

               PInfo(_log, $"[{GetType().Name}] Processing message {message.SystemProperties.SequenceNumber} ...");

               // The processor runs synchronously inside the handler; its result alone decides how
               // the lock is released.
               var result = messageProcessor(message);
               switch (result.Result)
               {
                  case EventMessageResult.Success:
                     await _subscriptionClient.CompleteAsync(message.SystemProperties.LockToken).ConfigureAwait(false);
                     PInfo(_log, $"[{GetType().Name}] Message {message.SystemProperties.SequenceNumber} processed successfully");
                     break;
                  case EventMessageResult.Retry:
                     // Abandoning releases the lock so the message is redelivered with a higher
                     // DeliveryCount, which eventually trips the retry limit above.
                     await _subscriptionClient.AbandonAsync(message.SystemProperties.LockToken).ConfigureAwait(false);
                     PInfo(_log, $"[{GetType().Name}] The message {message.SystemProperties.SequenceNumber} has been returned to the queue. Reason {result.Reason}");
                     break;
                  case EventMessageResult.DeadLetter:
                     await _subscriptionClient.DeadLetterAsync(message.SystemProperties.LockToken).ConfigureAwait(false);
                     PInfo(_log, $"[{GetType().Name}] The message {message.SystemProperties.SequenceNumber} has been sent to the dead-letter queue. Reason {result.Reason}");
                     break;
                  default:
                     throw new ArgumentOutOfRangeException($"Unexpected message process result: {result}");
               }

               PInfo(_log, result.Result.ToString());
            }
            catch (PandaEventsFeederException)
            {
               PError(_log, null);
            }
            catch (Exception ex)
            {
               PError(_log, ex.GetMesages(), ex);
               throw ex;
            }
         }, options);

         PInfo(_log, $"[{GetType().Name}] Azure Service Bus suscription ready[it's listening to {$"Endpoint={connectionStringBuilder.Endpoint};EntityPath={_subscriptionClient.Path}"}]. Waiting for messages...");
      }

      public async Task StopAsync()
      {
         PVerbose(Log.Logger);

         // A call before any start, or a second call, finds a null client and only clears the
         // field.
         if (_subscriptionClient != null)
         {
            if (!_subscriptionClient.IsClosedOrClosing)
            {
               await _subscriptionClient.CloseAsync().ConfigureAwait(false);
            }

            PInfo(_log, $"[{GetType().Name}] Azure Service Bus suscription stopped");
         }

         _subscriptionClient = null;
      }

      /// <summary>
      /// Authorization failures are matched by exact type and also by type name, so authorization
      /// exception types not listed here are caught too; these and disposed-client errors are
      /// handled by reconnecting instead of failing, unless the client was stopped.
      /// </summary>
      private async Task OnExceptionReceived(ExceptionReceivedEventArgs exceptionReceivedEventArgs)
      {
         PVerbose(_log, new { exceptionReceivedEventArgs });

         if (exceptionReceivedEventArgs.Exception is UnauthorizedAccessException ||
             exceptionReceivedEventArgs.Exception is UnauthorizedException ||
             exceptionReceivedEventArgs.Exception is ObjectDisposedException ||
             exceptionReceivedEventArgs.Exception.GetType().Name.Contains("Unauthorized"))
         {
            // A client that StopAsync closed or cleared was stopped on purpose, so its errors start
            // nothing again.
            if (_subscriptionClient == null || _subscriptionClient.IsClosedOrClosing)
            {
               return;
            }

            if (exceptionReceivedEventArgs.Exception is ObjectDisposedException)
            {
               PInfo(_log, $"[{GetType().Name}] Azure Service Bus client disposed. Reconfiguring...");
            }

            PInfo(_log, $"[{GetType().Name}] Azure Service Bus unauthorized error. Reconfiguring...");

            // The old client is closed and cleared before the reconfiguration callback runs.
            await StopAsync().ConfigureAwait(false);
            await _reconfigurationRequired().ConfigureAwait(false);
            return;
         }

         PError(_log, $"Message handler encountered an exception. [{exceptionReceivedEventArgs.Exception.GetType().Name}] {exceptionReceivedEventArgs.Exception.GetMesages()}");
         PError(_log, "EX", exceptionReceivedEventArgs.Exception);
         // Every other error is wrapped and thrown back to the pump.
         throw new PandaEventsFeederException(Resources.ErrorReceivingServiceBusMessages, exceptionReceivedEventArgs.Exception);
      }
   }
}
