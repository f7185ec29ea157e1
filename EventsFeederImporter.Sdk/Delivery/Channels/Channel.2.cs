using System;
using System.Collections.Generic;
using Polly;
using Serilog;
namespace EventsFeederImporter.Sdk.Delivery.Channels {
    /// <summary>
    /// Base class for event delivery channels.
    /// </summary>
    public abstract class Channel {
        private readonly ILogger _log = Log.Logger;
        private readonly Polly.CircuitBreaker.CircuitBreakerPolicy<ChannelDeliveryResult> _breaker;

        /// <summary>
        /// Initializes a new channel using the specified name.
        /// </summary>
        /// <param name="name"></param>
        protected Channel(string name) {
            _log.PVerbose(new { name });
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentNullException(nameof(name));

            Name = name;

            // After 5 consecutive failed deliveries (exceptions or Error results), the circuit
            // opens for 600 seconds (10 minutes) and every call fails fast until a half-open trial
            // call succeeds.
            _breaker = Policy<ChannelDeliveryResult>
                .Handle<Exception>()
                .OrResult(r => !r.IsSuccess)
                .CircuitBreaker(5,
                                TimeSpan.FromSeconds(Convert.ToDouble(600)),
                                OnBreak,
                                OnReset,
                                OnHalfOpen);
        }

        /// <summary>
        /// Gets the name of the current channel instance.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Writes the channel configuration.
        /// </summary>
        public abstract void TraceConfiguration();

        /// <summary>
        /// Delivers events.
        /// </summary>
        public ChannelDeliveryResult DeliverEvents(IReadOnlyCollection<string> events) {
            // The delegate catches every exception and turns it into an Error result, which the
            // breaker counts as a failure; while the circuit is open Execute throws
            // BrokenCircuitException, caught below.
            try {
                return _breaker.Execute(()=>{
                    try {
                        _log.PVerbose(new { events });
                        DeliverEventsCore(events);
                        var result=ChannelDeliveryResult.Success();
                        _log.PVerbose(result);
                        return result;
                    }
                    catch(Polly.CircuitBreaker.BrokenCircuitException ex) {
                        _log.PError(ex.GetMesages(), ex);
                        return ChannelDeliveryResult.Error(ex);
                    }
                    catch(Exception ex) {
                        _log.PError($"    [{Name}]-[{GetType().Name}] Error delivering events. {ex.Message}",ex);
                        return ChannelDeliveryResult.Error(ex);
                    }
                });
            }
            catch(Polly.CircuitBreaker.BrokenCircuitException ex) {
                _log.PError(ex.GetMesages(), ex);
                return ChannelDeliveryResult.Error(ex);
            }
        }

        /// <summary>
        /// Delivers events to the channel core.
        /// </summary>
        protected abstract void DeliverEventsCore(IReadOnlyCollection<string> events);

        #region "Circuit Breaker"

        /// <summary>
        /// Circuit is broken. We can't send events
        /// </summary>
        private void OnBreak(DelegateResult<ChannelDeliveryResult> result,TimeSpan durationOfBreak,Context context) {
            // TimeSpan.Minutes is the minutes component only, so the 600-second break logs as 10,
            // but a break of 90 minutes would log as 30.
            _log.PError($"    [{Name}]-[{GetType().Name}] Can not deliver events. Suspending the channel for {durationOfBreak.Minutes} minutes");
        }

        /// <summary>
        /// Circuit is restablished. We can send again
        /// </summary>
        private void OnReset(Context context) {
            _log.PInfo($"    [{Name}]-[{GetType().Name}] The channel will continue delivering events");
        }

        /// <summary>
        /// Pause has finished, try send again
        /// </summary>
        private void OnHalfOpen() {
            _log.PInfo($"    [{Name}]-[{GetType().Name}] Channel suspension expired. The next event will attempt to deliver");
        }
        #endregion
    }

   /// <summary>
   /// Result of the channel delivery.
   /// </summary>
   public sealed class ChannelDeliveryResult {
       /// <summary>
       /// Initializes a new delivery result.
       /// </summary>
       private ChannelDeliveryResult(bool isSuccess, Exception exception) {
            IsSuccess = isSuccess;
            Exception = exception;
        }

        /// <summary>
        /// Gets a flag indicating whether the delivery succedded.
        /// </summary>
        public bool IsSuccess { get; }

        /// <summary>
        /// Gets the exception associated with the error.
        /// </summary>
        public Exception Exception { get; }

        /// <summary>
        /// Returns an instance representing that a delivery request succedeed.
        /// </summary>
        public static ChannelDeliveryResult Success() {
            return new ChannelDeliveryResult(true, null);
        }

        /// <summary>
        /// Returns an instance representing that a delivery request failed 
        /// with a specific <paramref name="exception"/>.
        /// </summary>
        public static ChannelDeliveryResult Error(Exception exception) {
            // Every Error result carries an exception, so callers can read Exception whenever
            // IsSuccess is false.
            if (exception is null) {
                Log.Logger.PError("ArgumentNullException");
                throw new ArgumentNullException(nameof(exception));
            }
            return new ChannelDeliveryResult(false, exception);
        }
    }   
}
