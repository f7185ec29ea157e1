/*
 * Compresses and decompresses byte arrays in raw deflate format, with no gzip or zlib header, and
 * is chosen by the format name "deflate" in any letter case. Both methods work entirely in memory
 * and return a new array.
 */
using System;
using System.IO;
using System.IO.Compression;
using Serilog;
using static System.Traze;

namespace EventsFeederImporter.Sdk.Delivery.Compression
{
   public class DeflateCompressor : ICompressor
   {
      private readonly ILogger _log = Log.Logger;

      public const string Format = "deflate";

      public bool CanManage(string format)
      {
         return string.Equals(Format, format, StringComparison.InvariantCultureIgnoreCase);
      }

      public byte[] Compress(byte[] data)
      {
         PInfo(_log, $"  [{GetType().Name}] Compressing message");

         var outputStream = new MemoryStream();
         // The deflate stream must be disposed before the output is read, because disposal writes
         // the final compressed block; ToArray still works after that disposal closes the
         // MemoryStream.
         using (var dstream = new DeflateStream(outputStream, CompressionLevel.Optimal))
         {
            dstream.Write(data, 0, data.Length);
         }

         return outputStream.ToArray();
      }

      public byte[] Decompress(byte[] compressed)
      {
         PInfo(_log, $"  [{GetType().Name}] Decompressing message");

         var inputStream = new MemoryStream(compressed);
         var outputStream = new MemoryStream();
         // CopyTo reads until the end of the deflate data, so the whole decompressed output is
         // held in memory; malformed input throws InvalidDataException out of this method.
         using (var dstream = new DeflateStream(inputStream, CompressionMode.Decompress))
         {
            dstream.CopyTo(outputStream);
         }

         return outputStream.ToArray();
      }
   }
}
