/*
 * Syslog message layouts following RFC 5424 or RFC 3164.
 */
namespace EventsFeederImporter.Sdk.Delivery.Channels.Syslog
{
    public enum MessageFormats
    {
        Rfc5424,
        Rfc3164
    }
}
