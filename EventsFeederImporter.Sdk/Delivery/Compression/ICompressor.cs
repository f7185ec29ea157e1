/*
 * Compression codec selected by format name, compressing and decompressing byte arrays.
 */
namespace EventsFeederImporter.Sdk.Delivery.Compression
{
    public interface ICompressor
    {
        bool CanManage(string format);

        byte[] Compress(byte[] data);

        byte[] Decompress(byte[] compressed);
    }
}
