/*
 * Syslog message delimiters; Cr and Lf use ASCII codes, and CrLf concatenates them.
 */
namespace EventsFeederImporter.Sdk.Delivery.Channels.Syslog
{
    public enum MessageDelimiters
    {
        Null = 0,
        CrLf = 1310,
        Cr = 13,
        Lf = 10
    }
}
