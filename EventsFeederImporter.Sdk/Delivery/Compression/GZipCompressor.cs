/*
 * Compresses and decompresses whole byte arrays in the gzip format, entirely in memory, and
 * answers whether it handles a requested format name. Each call builds and disposes its own
 * streams, so no state is kept between calls apart from the shared logger.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace EventsFeederImporter.Sdk.Delivery.Compression
{
    public class GZipCompressor : ICompressor
    {
        private readonly Serilog.ILogger _log = Serilog.Log.Logger;
        public const string Format = "gzip";

        public bool CanManage(string format)
        {
            _log.PVerbose(new { format });
            // Case-insensitive match against "gzip", so "GZIP" matches, and a null format gives
            // false instead of throwing.
            return Format.Equals(format, System.StringComparison.InvariantCultureIgnoreCase);
        }

        public byte[] Compress(byte[] data)
        {
            _log.PVerbose();
            _log.PInfo(string.Format("  [{0}] Compressing message", GetType().Name));

            using (var result = new MemoryStream())
            {
                // The gzip stream has to be disposed before ToArray, because disposing it writes
                // the final block and trailer; reading the buffer any earlier would give a
                // truncated archive.
                using (var compressionStream = new GZipStream(result, CompressionLevel.Optimal))
                {
                    compressionStream.Write(data, 0, data.Length);
                }
                return result.ToArray();
            }
        }

        public byte[] Decompress(byte[] compressed)
        {
            _log.PVerbose();
            _log.PInfo(string.Format("  [{0}] Decompressing message", GetType().Name));

            using (var source = new MemoryStream(compressed))
            using (var target = new MemoryStream())
            {
                // The decompressing stream reads from the source buffer and writes the inflated
                // bytes into target, which is copied out once the stream is closed.
                using (var compressionStream = new GZipStream(source, CompressionMode.Decompress))
                {
                    compressionStream.CopyTo(target);
                }
                return target.ToArray();
            }
        }
    }
}
