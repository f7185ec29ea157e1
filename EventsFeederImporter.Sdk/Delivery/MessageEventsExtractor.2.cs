/*
 * Turns a Service Bus message body into a list of event strings. It picks a decompressor from the
 * X-Content-Encoding user property or, lacking one, from the gzip signature, then decompresses,
 * decodes UTF-8 and splits on line breaks. An encoding that no compressor accepts yields no events
 * and a dead-letter result. Otherwise the events come back with the result left at its default
 * value.
 */
using System;
using System.Collections.Generic;
using Microsoft.Azure.ServiceBus;
using Serilog;
using System.Text;
using System.Linq;
using EventsFeederImporter.Sdk.Delivery.Compression;

namespace EventsFeederImporter.Sdk.Delivery
{
    public class MessageEventsExtractor : IMessageEventsExtractor
    {
        #region Fields
        /// <summary>
        /// With string separators, Split tests them in array order at each position, so a "\r\n"
        /// pair is one break. With RemoveEmptyEntries, blank lines are dropped, so "a\r\n\r\nb"
        /// gives two events, "a" and "b".
        /// </summary>
        private static readonly string[] EventSeparators = new string[] { "\r\n", "\n\r", "\n", "\r" };
        private readonly ICompressor[] _compressors;
        private readonly ILogger _log = Log.Logger;
        #endregion

        #region Constructor
        public MessageEventsExtractor()
        {
            _compressors = new ICompressor[]
            {
                new GZipCompressor(),
                new DeflateCompressor()
            };
        }
        #endregion

        public (IReadOnlyCollection<string> Events, EventMessageProcessResult EventMessageProcessResult) GetEventsFromMessage(Message message)
        {
            _log.PInfo($"[{GetType().Name}] Getting events from message...");

            byte[] decompressed;
            var data = message.Body;

            var contentEncoding = message.UserProperties.GetValueOrDefault<string>("X-Content-Encoding") ??
                                  GetDefaultCompressionFormat(data);

            if (contentEncoding != null)
            {
                var decompressor = _compressors.FirstOrDefault(d => d.CanManage(contentEncoding));
                if (decompressor == null)
                {
                    _log.PError($"[{GetType().Name}] No decompressor found for Content-Encoding: {contentEncoding}");
                    return (null, EventMessageProcessResult.DeadLetter($"No decompressor found for Content-Encoding: {contentEncoding}"));
                }

                decompressed = decompressor.Decompress(data);
            }
            else
            {
                _log.PInfo($"[{GetType().Name}] Uncompressed message");
                decompressed = data;
            }

            var events = Encoding.UTF8.GetString(decompressed).Split(EventSeparators,StringSplitOptions.RemoveEmptyEntries);
            _log.PInfo($"[{GetType().Name}] Found {events.Length} events");

            return (events, default);

        }

        private string GetDefaultCompressionFormat(byte[] content)
        {
            _log.PVerbose();
            // Gzip streams begin with the bytes 0x1f 0x8b; a body shorter than two bytes counts as
            // uncompressed.
            bool isGzipped = content.Length >= 2 && content[0] == 0x1f && content[1] == 0x8b;
            if (isGzipped)
            {
                return GZipCompressor.Format;
            }

            return null;
        }
    }
}
