/*
 * Defines the base for factories that build one formatter type from its configuration, and the
 * result a formatter returns for one batch. FormatterProcessResult is built only through Success,
 * which holds the channel results, or Error, which holds the exception; both factory methods
 * reject null.
 */
using EventsFeederImporter.Sdk.Configuration;
using EventsFeederImporter.Sdk.Delivery.Channels;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EventsFeederImporter.Sdk.Delivery.Formatters
{
    public abstract class FormatterFactory<TFormatter> : IFormatterFactory where TFormatter : Formatter
    {
        public abstract bool CanCreate(string type);
        public abstract Formatter Create(FormatterConfiguration metadata);
    }

    public sealed class FormatterProcessResult
    {
        private FormatterProcessResult(IReadOnlyCollection<ChannelDeliveryResult> channelResults, Exception exception)
        {
            ChannelResults = channelResults;
            Exception = exception;
        }

        /// <summary>
        /// Both conditions are needed: an error result has null ChannelResults, and the exception
        /// check short-circuits before Any touches it. For three channels of which one succeeded,
        /// the result is a success; an empty channel list gives false.
        /// </summary>
        public bool IsSuccess => Exception == null && ChannelResults.Any(cr => cr.IsSuccess);

        public IReadOnlyCollection<ChannelDeliveryResult> ChannelResults { get; }
        public Exception Exception { get; }

        public static FormatterProcessResult Success(IReadOnlyCollection<ChannelDeliveryResult> channelResults)
        {
            Log.Logger.PVerbose();
            if (channelResults == null)
            {
                Log.Logger.PError(nameof(ArgumentNullException));
                throw new ArgumentNullException(nameof(channelResults));
            }

            return new FormatterProcessResult(channelResults, null);
        }

        public static FormatterProcessResult Error(Exception exception)
        {
            Log.Logger.PVerbose();
            if (exception == null)
            {
                Log.Logger.PError(nameof(ArgumentNullException));
                throw new ArgumentNullException(nameof(exception));
            }

            return new FormatterProcessResult(null, exception);
        }
    }
}
