/*
 * Translates the toolkit's own security protocol, SASL mechanism and queue channel settings into
 * Confluent.Kafka producer settings.
 */
using System;

namespace EventsFeederImporter.Sdk.Delivery.Channels.Kafka
{
    public static class ConfigurationExtension
    {
        /// <summary>
        /// Each member maps to the Confluent value of the same name, except None, which becomes
        /// Plaintext. Any undefined value, such as a cast integer, throws.
        /// </summary>
        public static Confluent.Kafka.SecurityProtocol ToKafkaSecurityProtocol(this SecurityProtocols protocol)
        {
            switch (protocol)
            {
                case SecurityProtocols.None:
                    return Confluent.Kafka.SecurityProtocol.Plaintext;
                case SecurityProtocols.Ssl:
                    return Confluent.Kafka.SecurityProtocol.Ssl;
                case SecurityProtocols.SaslPlaintext:
                    return Confluent.Kafka.SecurityProtocol.SaslPlaintext;
                case SecurityProtocols.SaslSsl:
                    return Confluent.Kafka.SecurityProtocol.SaslSsl;
                default:
                    throw new ArgumentOutOfRangeException(nameof(protocol), protocol, null);
            }
        }

        /// <summary>
        /// An undefined value throws instead of being passed through.
        /// </summary>
        public static Confluent.Kafka.SaslMechanism ToKafkaSaslMechanism(this SaslMechanisms mechanism)
        {
            switch (mechanism)
            {
                case SaslMechanisms.GssApi:
                    return Confluent.Kafka.SaslMechanism.Gssapi;
                case SaslMechanisms.Plain:
                    return Confluent.Kafka.SaslMechanism.Plain;
                case SaslMechanisms.ScramSha256:
                    return Confluent.Kafka.SaslMechanism.ScramSha256;
                case SaslMechanisms.ScramSha512:
                    return Confluent.Kafka.SaslMechanism.ScramSha512;
                default:
                    throw new ArgumentOutOfRangeException(nameof(mechanism), mechanism, null);
            }
        }

        /// <summary>
        /// The SASL mechanism is always converted, so an undefined mechanism throws even when the
        /// protocol uses no SASL.
        /// </summary>
        public static Confluent.Kafka.ProducerConfig ToProducerConfig(this KafkaQueueChannelConfiguration config)
        {
            // The bootstrap servers are joined into one comma-separated list. Only an explicit
            // false for FailProtectedSending selects Acks.None, where the producer waits for no
            // broker acknowledgment. Any other value selects Acks.All, which waits for all in-sync
            // replicas.
            return new Confluent.Kafka.ProducerConfig
            {
                BootstrapServers = string.Join(",", config.BootstrapServers),
                SecurityProtocol = ConfigurationExtension.ToKafkaSecurityProtocol(config.SecurityProtocol),
                SslCaLocation = config.SslCaCertificateLocation,
                SaslMechanism = ConfigurationExtension.ToKafkaSaslMechanism(config.SaslMechanism),
                SaslUsername = config.SaslUserName,
                SaslPassword = config.SaslUserPassword,
                Acks = config.FailProtectedSending == false ? Confluent.Kafka.Acks.None : Confluent.Kafka.Acks.All
            };
        }
    }
}
