/*
 * Selectable SASL authentication mechanisms for a Kafka channel.
 */
namespace EventsFeederImporter.Sdk.Delivery.Channels.Kafka
{
    public enum SaslMechanisms
    {
        GssApi,
        Plain,
        ScramSha256,
        ScramSha512
    }
}
