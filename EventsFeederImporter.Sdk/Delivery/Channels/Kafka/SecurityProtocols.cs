/*
 * Kafka connection security options, from none through SSL and SASL variants.
 */
namespace EventsFeederImporter.Sdk.Delivery.Channels.Kafka
{
    public enum SecurityProtocols
    {
        None,
        Ssl,
        SaslSsl,
        SaslPlaintext
    }
}
