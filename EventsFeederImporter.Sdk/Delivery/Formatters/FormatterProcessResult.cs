/*
 * Outcome of one formatter's run over a batch: it holds either the per-channel delivery results or
 * the exception that stopped formatting. The private constructor and the null checks in the two
 * factory methods keep exactly one of the two set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EventsFeederImporter.Sdk.Delivery.Channels;
using Serilog;

namespace EventsFeederImporter.Sdk.Delivery.Formatters
{
   using static System.Traze;

   public sealed class FormatterProcessResult
   {
      private FormatterProcessResult(IReadOnlyCollection<ChannelDeliveryResult> channelResults, Exception exception)
      {
         ChannelResults = channelResults;
         Exception = exception;
      }

      /// <summary>
      /// Example: three channels where only the second delivers still count as success, while an
      /// empty channel list counts as failure; the Exception check comes first, so ChannelResults,
      /// null on error results, is never read then.
      /// </summary>
      public bool IsSuccess => Exception == null && ChannelResults.Any(cr => cr.IsSuccess);

      public IReadOnlyCollection<ChannelDeliveryResult> ChannelResults { get; }

      public Exception Exception { get; }

      public static FormatterProcessResult Success(IReadOnlyCollection<ChannelDeliveryResult> channelResults)
      {
         PVerbose(Log.Logger);
         if (channelResults == null)
         {
            PError(Log.Logger, nameof(ArgumentNullException));
            throw new ArgumentNullException(nameof(channelResults));
         }

         return new FormatterProcessResult(channelResults, null);
      }

      public static FormatterProcessResult Error(Exception exception)
      {
         PVerbose(Log.Logger);
         if (exception == null)
         {
            PError(Log.Logger, nameof(ArgumentNullException));
            throw new ArgumentNullException(nameof(exception));
         }

         return new FormatterProcessResult(null, exception);
      }
   }
}
