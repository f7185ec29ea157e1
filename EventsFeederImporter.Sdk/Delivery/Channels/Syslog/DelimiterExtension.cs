/*
 * Maps a configured message delimiter to the trailer bytes appended after each syslog message.
 */
namespace EventsFeederImporter.Sdk.Delivery.Channels.Syslog
{
    public static class DelimiterExtension
    {
        public static byte[] asByteArray(this MessageDelimiters pEnum)
        {
            switch (pEnum)
            {
                case MessageDelimiters.Cr: return new byte[] { 13 };
                case MessageDelimiters.Lf: return new byte[] { 10 };
                case MessageDelimiters.CrLf: return new byte[] { 13, 10 };
                case MessageDelimiters.Null: return new byte[] { 0 };
                // Any value not listed falls back to a single CR byte, the same as Cr.
                default: return new byte[] { 13 };
            }
        }
    }
}
