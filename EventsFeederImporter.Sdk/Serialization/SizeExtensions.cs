/*
 * Converts between megabytes and bytes in 1024-based units; 5.ToBytes() gives 5,242,880, computed
 * as long.
 */
namespace EventsFeederImporter.Sdk.Serialization
{
    public static class SizeExtensions
    {
        public static long ToBytes(this int megabytes) => megabytes * 1024L * 1024L;

        public static decimal ToMegaBytes(this long bytes) => bytes / (1024m * 1024m);
    }
}
