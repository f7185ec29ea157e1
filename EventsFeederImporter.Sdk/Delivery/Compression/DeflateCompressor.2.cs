/*
 * Compresses and restores byte arrays with raw Deflate at the optimal level, and CanManage accepts
 * the "deflate" encoding name in any letter case.
 */
using System;
using System.IO;
using System.IO.Compression;
using Serilog;

namespace EventsFeederImporter.Sdk.Delivery.Compression
{
    public class DeflateCompressor : ICompressor
    {
        #region Fields
        public const string Format = "deflate";
        private readonly ILogger _log = Log.Logger;
        #endregion

        #region ImplementationICompressor

        public bool CanManage(string format)
        {
            return Format.Equals(format, StringComparison.InvariantCultureIgnoreCase);
        }

        public byte[] Compress(byte[] data)
        {
            _log.PInfo($"  [{GetType().Name}] Compressing message");
            var compressedDataStream = new MemoryStream();
            // The compressed bytes are read only after the using block, because disposing the
            // DeflateStream writes its final block; ToArray still works on the MemoryStream after
            // it is closed.
            using (var compressionStream = new DeflateStream(compressedDataStream, CompressionLevel.Optimal))
            {
                compressionStream.Write(data, 0, data.Length);
            }

            return compressedDataStream.ToArray();
        }

        public byte[] Decompress(byte[] compressed)
        {
            _log.PInfo($"  [{GetType().Name}] Decompressing message");
            var compressedDataStream = new MemoryStream(compressed);
            var outputDataStream = new MemoryStream();
            // A body that is not valid Deflate data makes the copy throw, and nothing here catches
            // it.
            using (var decompressionStream = new DeflateStream(compressedDataStream, CompressionMode.Decompress))
            {
                decompressionStream.CopyTo(outputDataStream);
            }

            return outputDataStream.ToArray();
        }
        #endregion
    }
}
