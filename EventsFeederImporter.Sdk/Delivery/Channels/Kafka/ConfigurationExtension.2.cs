/*
 * Converts the SDK's own security-protocol and SASL enums to their Confluent.Kafka equivalents and
 * builds a Kafka ProducerConfig from a KafkaQueueChannelConfiguration. ToProducerConfig calls both
 * converters, so an unmapped enum value in the configuration surfaces as an
 * ArgumentOutOfRangeException while the producer settings are being built.
 */
using System;
using Confluent.Kafka;

namespace EventsFeederImporter.Sdk.Delivery.Channels.Kafka
{
    public static class ConfigurationExtension
    {
        public static SecurityProtocol ToKafkaSecurityProtocol(this SecurityProtocols protocol)
        {
            switch (protocol)
            {
                // None maps to Plaintext, which means no TLS and no SASL.
                case SecurityProtocols.None:
                    return SecurityProtocol.Plaintext;
                case SecurityProtocols.Ssl:
                    return SecurityProtocol.Ssl;
                case SecurityProtocols.SaslPlaintext:
                    return SecurityProtocol.SaslPlaintext;
                case SecurityProtocols.SaslSsl:
                    return SecurityProtocol.SaslSsl;
                default:
                    // Any value outside the four named members, such as an integer cast to the
                    // enum, throws instead of falling back to a default.
                    throw new ArgumentOutOfRangeException(nameof(protocol), protocol, null);
            }
        }
        
        
        public static SaslMechanism ToKafkaSaslMechanism(this SaslMechanisms mechanism)
        {
            switch (mechanism)
            {
                case SaslMechanisms.GssApi:
                    return SaslMechanism.Gssapi;
                case SaslMechanisms.Plain:
                    return SaslMechanism.Plain;
                case SaslMechanisms.ScramSha256:
                    return SaslMechanism.ScramSha256;
                case SaslMechanisms.ScramSha512:
                    return SaslMechanism.ScramSha512;
                default:
                    throw new ArgumentOutOfRangeException(nameof(mechanism), mechanism, null);
            }
        }
        
        public static ProducerConfig ToProducerConfig(this KafkaQueueChannelConfiguration config)
        {
            var producerConfig = new ProducerConfig();
            
            // The broker list becomes the single comma-separated string Kafka expects, e.g.
            // entries "a:9092" and "b:9092" give "a:9092,b:9092".
            producerConfig.BootstrapServers = string.Join(",", config.BootstrapServers);
            producerConfig.SecurityProtocol = config.SecurityProtocol.ToKafkaSecurityProtocol();
            producerConfig.SslCaLocation = config.SslCaCertificateLocation;
            // The SASL mechanism, user name and password are copied whatever the protocol, so the
            // mechanism must still be a mapped value when SASL is not in use.
            producerConfig.SaslMechanism = config.SaslMechanism.ToKafkaSaslMechanism();
            producerConfig.SaslUsername = config.SaslUserName;
            producerConfig.SaslPassword = config.SaslUserPassword;
            // With fail-protected sending off, the producer waits for no broker acknowledgement;
            // otherwise it waits for all in-sync replicas.
            producerConfig.Acks = config.FailProtectedSending == false
                ? Acks.None
                : Acks.All;

            return producerConfig;
        }
    }
}
