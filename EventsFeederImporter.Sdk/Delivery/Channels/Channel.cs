/*
 * Base type for every delivery output: it holds the channel's name, wraps each delivery of a batch
 * in a Polly circuit-breaker policy, and turns whatever the subclass's DeliverEventsCore throws
 * into a logged ChannelDeliveryResult instead of an exception. Subclasses supply the actual
 * sending and a TraceConfiguration that logs their settings. The break, reset and half-open
 * callbacks only write log lines about the channel's suspended or resumed state.
 */
using System;
using System.Collections.Generic;
using Polly;
using Polly.CircuitBreaker;

namespace EventsFeederImporter.Sdk.Delivery.Channels
{
    public abstract class Channel
    {
        private readonly Serilog.ILogger _log = Serilog.Log.Logger;
        /// <summary>
        /// Per instance, so every channel keeps its own failure count and suspension state.
        /// </summary>
        private readonly CircuitBreakerPolicy<ChannelDeliveryResult> _breaker; 

        protected Channel(string name)
        {
            _log.PVerbose(new { name });
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentNullException(nameof(name));
            }
            Name = name;

            // The policy counts any exception and any error result, and opens after five
            // consecutive failed deliveries, then stays open for ten minutes before it lets a
            // trial call through.
            _breaker = Policy<ChannelDeliveryResult>.Handle<Exception>().OrResult(r => !r.IsSuccess)
                .CircuitBreaker(Constants.CircuitBreaker.BreakAfterConsecutiveExceptions, TimeSpan.FromSeconds(Constants.CircuitBreaker.DurationOfBreakInSeconds), OnBreak, OnReset, OnHalfOpen);
        }

        public string Name { get; }

        public ChannelDeliveryResult DeliverEvents(IReadOnlyCollection<string> events)
        {
            // The delegate catches every exception itself and returns Error(ex), which the breaker
            // counts; while the circuit is open Execute throws BrokenCircuitException, caught
            // below. Either way callers get a result object back rather than a thrown delivery
            // failure.
            try
            {
                return _breaker.Execute(() =>
                {
                    try
                    {
                        _log.PVerbose(new { events });
                        DeliverEventsCore(events);
                        var result = ChannelDeliveryResult.Success();
                        _log.PVerbose(result);
                        return result;
                    }
                    catch (BrokenCircuitException ex)
                    {
                        _log.PError(ex.GetMesages(), ex);
                        return ChannelDeliveryResult.Error(ex);
                    }
                    catch (Exception ex)
                    {
                        _log.PError(string.Format("    [{0}]-[{1}] Error delivering events. {2}",
                           Name, GetType().Name, ex.Message), ex);
                        return ChannelDeliveryResult.Error(ex);
                    }
                });
            }
            catch (BrokenCircuitException ex)
            {
                _log.PError(ex.GetMesages(), ex);
                return ChannelDeliveryResult.Error(ex);
            }
        }

        private void OnBreak(DelegateResult<ChannelDeliveryResult> result, TimeSpan durationOfBreak, Context context)
        {
            // Minutes is only the minutes component of the TimeSpan, so the ten-minute break set
            // in the constructor is logged as 10.
            _log.PError(string.Format("    [{0}]-[{1}] Can not deliver events. Suspending the channel for {2} minutes",
                   Name, GetType().Name, durationOfBreak.Minutes));
        }

        private void OnReset(Context context)
        {
            _log.PInfo(string.Format("    [{0}]-[{1}] The channel will continue delivering events",
                    Name, GetType().Name));
        }

        private void OnHalfOpen()
        {
            _log.PInfo(string.Format("    [{0}]-[{1}] Channel suspension expired. The next event will attempt to deliver",
                    Name, GetType().Name));
        }

        public abstract void TraceConfiguration();

        /// <summary>
        /// Implementations send the whole batch or throw; the base class logs the exception and
        /// converts it into an error result.
        /// </summary>
        protected abstract void DeliverEventsCore(IReadOnlyCollection<string> events);

    }
}
