/*
 * Sends a batch of string events to one Kafka topic. Each call to DeliverEventsCore builds a
 * producer and disposes it at the end of the call. Errors are tracked in a dictionary keyed by the
 * producer's hash code. An entry starts clean, and the error, log and delivery-report callbacks
 * mark it failed. After the final flush, a failed entry is removed and turned into a
 * BrokenCircuitException. On Windows, the error and delivery callbacks throw that exception
 * themselves. FailProtectedSending chooses between flushing every IterationCount messages and
 * queuing everything for one final flush.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Confluent.Kafka;
using Newtonsoft.Json;
using Polly.CircuitBreaker;
using Serilog;
using Serilog.Data;

namespace EventsFeederImporter.Sdk.Delivery.Channels.Kafka
{
    public class KafkaQueueChannel : Channel
    {
        private readonly ILogger _log = Serilog.Log.Logger;
        static private object _objLock = new object();
        /// <summary>
        /// Each value holds whether an error was seen and the latest error text. Every access locks
        /// the dictionary itself, because both the sending thread and the client's callbacks touch
        /// it.
        /// </summary>
        private Dictionary<int, (bool fError, string strError)> _ColProducersErrors = new Dictionary<int, (bool fError, string strError)>();

        public KafkaQueueChannel(string name, KafkaQueueChannelConfiguration configuration) : base(name)
        {
            Configuration = configuration;
        }

        public KafkaQueueChannelConfiguration Configuration { get; }

        public override void TraceConfiguration()
        {
            _log.PInfo($"Channel: [{Name}] of type [{GetType().Name}]");
            _log.PInfo($"  BootstrapServers: {string.Join(",", Configuration.BootstrapServers)}");
            _log.PInfo($"  TopicName: {Configuration.TopicName}");
            _log.PInfo($"  SecureProtocol: {Configuration.SecurityProtocol}");
        }

        /// <summary>
        /// Blank or whitespace events are skipped and do not count toward the flush interval. With
        /// IterationCount 3 and events a, b, c, d, a flush follows c, and d waits for the caller's
        /// final flush. A value of 0 or below flushes after every message, since the counter is at
        /// least 1 when compared.
        /// </summary>
        private void _FlushedProduce(IProducer<Null, string> producer, IReadOnlyCollection<string> events)
        {
            int iIterationCount = 0;
            int iMaxIterations = Configuration.IterationCount.HasValue ? Configuration.IterationCount.Value : 1;
            foreach (string strItem in events)
            {
                if (string.IsNullOrWhiteSpace(strItem)) { continue; }
                producer.Produce(Configuration.TopicName, new Message<Null, string>
                {
                    Value = strItem
                }, result => MessageDeliveryHandler(producer, result));
                // A flush comes after every max messages; with the default of 1, after each one.
                if (++iIterationCount >= iMaxIterations)
                {
                    // Waits at most one second; messages still pending after that stay queued for
                    // the final flush.
                    producer.Flush(TimeSpan.FromSeconds(1));
                    iIterationCount = 0;
                }
            }
        }

        /// <summary>
        /// Queues every non-blank event without waiting. Delivery and delivery reports then happen
        /// during the final flush in DeliverEventsCore.
        /// </summary>
        private void _NonFlushedProduce(IProducer<Null, string> producer, IReadOnlyCollection<string> events)
        {
            foreach (string strItem in events)
            {
                if (string.IsNullOrWhiteSpace(strItem)) { continue; }
                producer.Produce(Configuration.TopicName, new Message<Null, string>
                {
                    Value = strItem
                }, result => MessageDeliveryHandler(producer, result));
            }
        }

        /// <summary>
        /// Returns normally only when no callback marked this producer failed. The entry is removed
        /// on the throwing path, the error path and the success path, so entries do not pile up
        /// across batches.
        /// </summary>
        protected override void DeliverEventsCore(IReadOnlyCollection<string> events)
        {
            _log.PInfo(GetType().Name);
            _log.PVerbose(new { Configuration.BootstrapServers, Configuration.TopicName, Configuration.SecurityProtocol, Configuration.SaslMechanism });
            _log.PVerbose(new { events });
            using (var producer = new ProducerBuilder<Null, string>(Configuration.ToProducerConfig())
                .SetLogHandler(LogHandler)
                .SetErrorHandler(ErrorHandler)
                .Build())
            {
                // An error or log callback may already have made this producer's entry; it is kept.
                lock (_ColProducersErrors)
                {
                    if (!_ColProducersErrors.ContainsKey(producer.GetHashCode()))
                    {
                        _ColProducersErrors.Add(producer.GetHashCode(), (false, string.Empty));
                    }
                }
                _log.PVerbose($"Hash {producer.GetHashCode()}");
                try
                {
                    // Only an explicit false takes the unflushed path; null and true both flush by
                    // interval.
                    if (Configuration.FailProtectedSending != false)
                    {
                        _FlushedProduce(producer, events);
                    }
                    else
                    {
                        _NonFlushedProduce(producer, events);
                    }
                    // Gives outstanding deliveries up to ten seconds to complete, so their reports
                    // can record errors before the entry is read.
                    producer.Flush(TimeSpan.FromSeconds(10));
                }
                catch
                {
                    // A throwing Produce or Flush leaves no entry behind either.
                    lock (_ColProducersErrors)
                    {
                        _ColProducersErrors.Remove(producer.GetHashCode());
                    }
                    throw;
                }
                (bool fError, string strError) objProducerError;
                lock (_ColProducersErrors)
                {
                    objProducerError = _ColProducersErrors[producer.GetHashCode()];
                }
                if (objProducerError.fError)
                {
                    _log.PVerbose(_ColProducersErrors);
                    string strError = objProducerError.strError;
                    lock (_ColProducersErrors)
                    {
                        _ColProducersErrors.Remove(producer.GetHashCode());
                    }
                    // The exception carries the latest error text recorded for this producer.
                    throw new BrokenCircuitException(strError);
                }
                lock (_ColProducersErrors)
                {
                    _ColProducersErrors.Remove(producer.GetHashCode());
                }
                _log.PInfo(GetType().Name + " Close sending");
            }
        }

        private void ErrorHandler(IProducer<Null, string> pObjProducer, Confluent.Kafka.Error pObjError)
        {
            _log.PError(pObjError.Jsonize(Formatting.Indented));

            if (OperatingSystem.Current.IsWindows)
            {
                throw new BrokenCircuitException(pObjError.Reason);
            }
            else
            {
                _ErrorHandler(pObjProducer, pObjError.Reason);
            }
        }

        /// <summary>
        /// Overwrites the entry, so only the latest error text per producer survives. If the
        /// producer has no entry yet, this creates one, which DeliverEventsCore then keeps.
        /// </summary>
        private void _ErrorHandler(IProducer<Null, string> pObjProducer, string pStrError)
        {
            _log.PVerbose($"Hash {pObjProducer.GetHashCode()} ERRROR REGISTERED {pStrError}");
            lock (_ColProducersErrors)
            {
                _ColProducersErrors[pObjProducer.GetHashCode()] = (true, pStrError);
            }
        }

        private void LogHandler(IProducer<Null, string> pObjProducer, LogMessage pObjLog)
        {
            // Emergency, Alert, Critical and Error levels are logged as errors and mark the
            // producer failed on every platform. All other levels are logged as information.
            switch (pObjLog.Level)
            {
                case SyslogLevel.Emergency:
                case SyslogLevel.Alert:
                case SyslogLevel.Critical:
                case SyslogLevel.Error:
                    {
                        _log.PError(pObjLog.Message);
                        _ErrorHandler(pObjProducer, pObjLog.Message);
                    }
                    break;
                default:
                    {
                        _log.PInfo(pObjLog.Message);
                    }
                    break;
            }
            // Every log message is also written in full at verbose level.
            _log.PVerbose(pObjLog);
        }

        private void MessageDeliveryHandler(IProducer<Null, string> pObjProducer, DeliveryReport<Null, string> result)
        {
            _log.PVerbose(new { result });
            if (result.Error.IsError)
            {
                // The failed message's value goes into the error text, so the event content
                // reaches both the log and the exception.
                string strErrorMessage = $"Error delivering message: {result.Error.Reason} {Environment.NewLine} {result.Message.Value}";
                _log.PError(strErrorMessage);
                // Outside Windows, a failed message report marks the producer's error entry, which
                // fails the batch after the final flush.
                if(OperatingSystem.Current.IsWindows) {
                    throw new BrokenCircuitException(strErrorMessage);
                }
                _ErrorHandler(pObjProducer, strErrorMessage);
            }
            // Outside Windows, this line also runs for failed deliveries, after the error has been
            // recorded.
            _log.PVerbose($"[{GetType().Name}] Message delivered to partition offset: {result.TopicPartitionOffset}");
        }
    }
}
