/*
 * Base for formatters that transform a batch of event lines and hand the result to each of their
 * channels. Formatting runs behind a per-instance circuit breaker: after five consecutive
 * formatting exceptions it stops formatting for ten minutes, failing calls at once, then lets one
 * trial call through. Formatting failures come back as error results, while channel delivery
 * exceptions propagate to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EventsFeederImporter.Sdk.Delivery.Channels;
using Polly;
using Polly.CircuitBreaker;
using Serilog;
using static System.Traze;

namespace EventsFeederImporter.Sdk.Delivery.Formatters
{
   public abstract class Formatter
   {
      private readonly CircuitBreakerPolicy<IReadOnlyCollection<string>> _breaker;

      private readonly ILogger _log = Log.Logger;

      protected Formatter(string name, IReadOnlyCollection<Channel> channels)
      {
         if (string.IsNullOrWhiteSpace(name))
         {
            throw new ArgumentNullException(nameof(name));
         }

         Name = name;
         Channels = channels ?? throw new ArgumentNullException(nameof(channels));

         // Only thrown exceptions count toward the five; after the ten-minute break a successful
         // trial closes the breaker and a failed one opens it again.
         _breaker = Policy<IReadOnlyCollection<string>>.Handle<Exception>().CircuitBreaker(5, TimeSpan.FromMinutes(10), OnBreak, OnReset, OnHalfOpen);
      }

      public string Name { get; }

      protected IReadOnlyCollection<Channel> Channels { get; }

      public FormatterProcessResult ProcessEvents(IReadOnlyCollection<string> events)
      {
         IReadOnlyCollection<string> eventsFormatted;
         try
         {
            // While the breaker is open, Execute throws BrokenCircuitException without calling
            // FormatEvents; exceptions from FormatEvents are counted by the breaker and then reach
            // the general catch.
            eventsFormatted = _breaker.Execute(() => FormatEvents(events));

            PInfo(_log, $"  [{Name}]-[{GetType().Name}] Events formatted");
         }
         catch (BrokenCircuitException ex)
         {
            PError(_log, $"[{Name}]-[{GetType().Name}] Error formatting events. {ex.Message}", ex);
            return FormatterProcessResult.Error(ex);
         }
         catch (Exception ex)
         {
            PError(_log, $"[{Name}]-[{GetType().Name}] Error formatting events. {ex.Message}", ex);
            return FormatterProcessResult.Error(ex);
         }

         try
         {
            // Every channel receives the same formatted events; ToArray runs all deliveries here,
            // inside the try, rather than when the results are read later.
            return FormatterProcessResult.Success(Channels.Select(c => c.DeliverEvents(eventsFormatted)).ToArray());
         }
         catch (Exception ex)
         {
            PError(_log, "Error delivering events", ex);
            throw ex;
         }
      }

      public abstract void TraceConfiguration();

      protected abstract IReadOnlyCollection<string> FormatEvents(IReadOnlyCollection<string> events);

      /// <summary>
      /// A formatter with no channels fails validation; subclasses may add checks.
      /// </summary>
      public virtual ValidationResult Validate()
      {
         if (!Channels.Any())
         {
            return ValidationResult.Error("No channels configured for the formatter [" + Name + "] of type [" + GetType().Name + "]");
         }

         return ValidationResult.Success();
      }

      private void OnBreak(DelegateResult<IReadOnlyCollection<string>> result, TimeSpan durationOfBreak, Context context)
      {
         PError(_log, $"  [{Name}]-[{GetType().Name}] Can not proccess events. Suspending the formatter for {durationOfBreak.Minutes} minutes");
      }

      private void OnReset(Context context)
      {
         PInfo(_log, $"  [{Name}]-[{GetType().Name}] The formatter will continue proccessing events");
      }

      private void OnHalfOpen()
      {
         PInfo(_log, $"  [{Name}]-[{GetType().Name}] Formatter suspension expired. The next event will attempt to proccess");
      }
   }
}
