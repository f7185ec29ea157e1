using System;
using System.IO;
using System.IO.Compression;
using Serilog;
namespace EventsFeederImporter.Sdk.Delivery.Compression {
    /// <summary>
    /// Service that GZips data
    /// </summary>
    public class GZipCompressor:ICompressor {
        private readonly ILogger _log = Log.Logger;
        /// <summary>
        /// Format that the Compressor manages
        /// </summary>
        public const string Format="gzip";     
        /// <summary>
        /// Validates whether a compression manager can manage some specific compression format
        /// </summary>
        /// <param name="format">Compression format</param>
        public bool CanManage(string format) {
            _log.PVerbose(new{format});
            // Case-insensitive, so "GZIP" and "gzip" both match; a null format returns false
            // rather than throwing.
            return Format.Equals(format,StringComparison.InvariantCultureIgnoreCase);
        }
        /// <summary>
        /// Compress an array of bytes andreturn the compressed array
        /// </summary>
        /// <param name="data">Array of bytes that must be compressed</param>
        public byte[] Compress(byte[] data) {
            _log.PVerbose();
            _log.PInfo($"  [{GetType().Name}] Compressing message");
            var result=new MemoryStream();
            // The GZip stream must be disposed before ToArray, since disposing flushes the final
            // block and the gzip footer; reading the buffer inside the using block would yield a
            // truncated stream.
            using(var compression=new GZipStream(result,CompressionLevel.Optimal))
                compression.Write(data,0,data.Length);
            return result.ToArray();
        }   
        /// <summary>
        /// Decompress an array of bytes andreturn the decompressed array
        /// </summary>
        /// <param name="compressed">Array of bytes that must be decompressed</param>
        public byte[] Decompress(byte[] compressed) {
            _log.PVerbose();
            _log.PInfo($"  [{GetType().Name}] Decompressing message");
            var source=new MemoryStream(compressed);
            // Grows as needed, so the decompressed size need not be known in advance.
            var result=new MemoryStream(); 
            // Input that is not valid gzip throws from CopyTo; an empty array also fails because
            // no gzip header is present.
            using(var compression=new GZipStream(source,CompressionMode.Decompress))
                compression.CopyTo(result);
            return result.ToArray();
        }
    }
}
