/*
 * Gets the event lines out of a message body. It picks a compression format from the message's
 * encoding property or, failing that, from the body's leading bytes, then decompresses with the
 * matching compressor, decodes the bytes as UTF-8 and splits them on line breaks. An unknown
 * encoding yields a dead-letter result and no events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EventsFeederImporter.Sdk.Delivery;
using EventsFeederImporter.Sdk.Delivery.Compression;
using Microsoft.Azure.ServiceBus;
using Serilog;
using static System.Traze;

namespace EventsFeederImporter.Sdk.Delivery
{
   public class MessageEventsExtractor : IMessageEventsExtractor
   {
      /// <summary>
      /// Order matters: Split tries separators in array order at each position, so listing the
      /// two-character pairs first makes a CRLF count as one break.
      /// </summary>
      private static readonly string[] EventSeparators = { "\r\n", "\n\r", "\n", "\r" };
      private readonly ICompressor[] _compressors;

      private readonly ILogger _log = Log.Logger;

      public MessageEventsExtractor()
      {
         // A compressor is chosen by the first CanManage match in this order.
         _compressors = new ICompressor[] { new GZipCompressor(), new DeflateCompressor() };
      }

      public (IReadOnlyCollection<string>, EventMessageProcessResult) GetEventsFromMessage(Message message)
      {
         PInfo(_log, $"[{GetType().Name}] Getting events from message...");

         var body = message.Body;
         // The message property takes precedence; only without it is the body inspected for a gzip
         // header.
         var contentEncoding = message.UserProperties.GetValueOrDefault<string>("X-Content-Encoding", null) ?? GetDefaultCompressionFormat(body);
         if (contentEncoding != null)
         {
            var decompressor = _compressors.FirstOrDefault(d => d.CanManage(contentEncoding));
            if (decompressor == null)
            {
               PError(_log, $"[{GetType().Name}] No decompressor found for Content-Encoding: {contentEncoding}");
               var deadLetterMessage = EventMessageProcessResult.DeadLetter("No decompressor found for Content-Encoding: " + contentEncoding);
               return (null, deadLetterMessage);
            }

            // The decompressed bytes replace the body, so the split below always works on plain
            // text.
            body = decompressor.Decompress(body);
         }
         else
         {
            PInfo(_log, $"[{GetType().Name}] Uncompressed message");
         }

         // Turn message body to single events
         var events = Encoding.UTF8
                              .GetString(body)
                              .Split(EventSeparators, StringSplitOptions.RemoveEmptyEntries);

         // Empty pieces are already removed. Example: the body "a\r\nb\n\nc" gives 3 events; an
         // empty body gives a non-null empty array, which the caller still passes to the
         // formatters.
         PInfo(_log, $"[{GetType().Name}] Found {events.Length} events");
         return (events, null);
      }

      /// <summary>
      /// Only gzip is detected, by its two magic bytes 0x1f 0x8b; raw deflate has no such header
      /// and must be named in the message property, and bodies shorter than two bytes count as
      /// uncompressed.
      /// </summary>
      private string GetDefaultCompressionFormat(byte[] content)
      {
         PVerbose(_log);
         if (content.Length > 1 && content[0] == 0x1f /*GZIP*/ && content[1] == 0x8b)
         {
            return "gzip";
         }

         return null;
      }
   }
}
