/*
 * Base for formatters: each turns a batch of event strings into formatted strings and hands the
 * result to every one of its channels. Formatting runs inside a Polly circuit breaker owned by the
 * instance, so its open or closed state carries over between messages and is shared by all calls
 * on that formatter. Formatting failures come back as an error result, while a failure during
 * channel delivery is logged and thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EventsFeederImporter.Sdk.Delivery.Channels;
using Polly;
using Polly.CircuitBreaker;
using Serilog;

namespace EventsFeederImporter.Sdk.Delivery.Formatters
{
    public abstract class Formatter
    {
        #region Fields
        private readonly CircuitBreakerPolicy<IReadOnlyCollection<string>> _breaker;
        private readonly ILogger _log = Log.Logger;
        #endregion

        protected Formatter(string name, IReadOnlyCollection<Channel> channels)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentNullException(nameof(name));
            }

            Name = name;
            Channels = channels ?? throw new ArgumentNullException(nameof(channels));

            // After Constants.CircuitBreaker.BreakAfterConsecutiveExceptions consecutive
            // exceptions from FormatEvents the circuit opens for DurationOfBreakInSeconds. While
            // it is open, Execute throws BrokenCircuitException without calling FormatEvents. Once
            // that time passes, one trial call decides whether it closes again.
            _breaker = Policy<IReadOnlyCollection<string>>
                         .Handle<Exception>()
                         .CircuitBreaker(
                            Constants.CircuitBreaker.BreakAfterConsecutiveExceptions,
                            TimeSpan.FromSeconds(Constants.CircuitBreaker.DurationOfBreakInSeconds),
                            OnBreak, 
                            OnReset, 
                            OnHalfOpen);
        }

        public string Name { get; }
        protected IReadOnlyCollection<Channel> Channels { get; }

        #region Public Methods
        public FormatterProcessResult ProcessEvents(IReadOnlyCollection<string> events)
        {
            IReadOnlyCollection<string> eventsFormatted;

            try
            {
                eventsFormatted = _breaker.Execute(() => FormatEvents(events));
                _log.PInfo($"  [{Name}]-[{GetType().Name}] Events formatted");
            }
            catch (BrokenCircuitException ex)
            {
                _log.PError($"[{Name}]-[{GetType().Name}] Error formatting events. {ex.Message}", ex);
                return FormatterProcessResult.Error(ex);
            }
            catch (Exception ex)
            {
                _log.PError($"[{Name}]-[{GetType().Name}] Error formatting events. {ex.Message}", ex);
                return FormatterProcessResult.Error(ex);
            }

            try
            {
                // Only formatting is guarded by the breaker. Every channel is tried through
                // ToArray, and the result is a success when at least one channel succeeded, as
                // FormatterProcessResult.IsSuccess decides.
                return FormatterProcessResult.Success(Channels.Select(c => c.DeliverEvents(eventsFormatted)).ToArray());
            }
            catch (Exception e)
            {
                _log.PError("Error delivering events", e);
                throw e;
            }
        }

        public virtual ValidationResult Validate()
        {
            // A formatter with an empty channel list is rejected, since any events it formats
            // would go nowhere.
            if (!Channels.Any())
            {
                return ValidationResult.Error($"No channels configured for the formatter [{Name}] of type [{GetType().Name}]");
            }

            return ValidationResult.Success();
        }
        #endregion

        #region Abstract methods
        public abstract void TraceConfiguration();
        protected abstract IReadOnlyCollection<string> FormatEvents(IReadOnlyCollection<string> events);
        #endregion

        #region Private Methodss
        /// <summary>
        /// Called by the breaker when it opens, with the configured break length.
        /// </summary>
        private void OnBreak(DelegateResult<IReadOnlyCollection<string>> result, TimeSpan durationOfBreak, Context context)
        {
            _log.PError($"  [{Name}]-[{GetType().Name}] Can not proccess events. Suspending the formatter for {durationOfBreak.Minutes} minutes");
        }


        private void OnReset(Context context)
        {
            _log.PInfo($"  [{Name}]-[{GetType().Name}] The formatter will continue proccessing events");
        }

        private void OnHalfOpen()
        {
            _log.PInfo($"  [{Name}]-[{GetType().Name}] Formatter suspension expired. The next event will attempt to proccess");
        }
        #endregion
    }
}
