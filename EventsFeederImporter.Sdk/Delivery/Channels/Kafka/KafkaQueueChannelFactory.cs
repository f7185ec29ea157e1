/*
 * Creates Kafka channels from a channel type and JSON metadata. CanCreate accepts the type "kafka"
 * in any letter case. Create converts the metadata to a KafkaQueueChannelConfiguration and checks
 * it before building the channel. It needs at least one bootstrap server and a topic. Ssl and
 * SaslSsl also need a CA certificate path, and SaslSsl and SaslPlaintext also need a SASL user
 * name and password. The first failing check is logged and rethrown as InvalidOperationException.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Serilog;

namespace EventsFeederImporter.Sdk.Delivery.Channels.Kafka
{
    public class KafkaQueueChannelFactory : ChannelFactory<KafkaQueueChannel>
    {
        private readonly ILogger _log = Serilog.Log.Logger;

        public override bool CanCreate(string type)
        {
            _log.PVerbose(new { type });
            // Calling Equals on the literal handles a null type, which gives false.
            return "kafka".Equals(type, StringComparison.InvariantCultureIgnoreCase);
        }

        public override Channel Create(string name, JToken metadata)
        {
            _log.PVerbose(new { name });
            var configuration = ParseConfiguration(metadata);
            return new KafkaQueueChannel(name, configuration);
        }

        private KafkaQueueChannelConfiguration ParseConfiguration(JToken metadata)
        {
            _log.PVerbose();
            // With empty metadata, configuration or BootstrapServers may be null; both give the
            // BootstrapServers validation error below.
            var configuration = metadata?.ToObject<KafkaQueueChannelConfiguration>();
            try
            {
                if (configuration?.BootstrapServers == null || !configuration.BootstrapServers.Any())
                {
                    throw new InvalidOperationException("[BootstrapServers] is required, you must set at least one server endpoint.");
                }

                if (string.IsNullOrWhiteSpace(configuration.TopicName))
                {
                    throw new InvalidOperationException("[TopicName] is required, you must set the topic/queue where to send messages.");
                }

                if (configuration.SecurityProtocol == SecurityProtocols.Ssl || configuration.SecurityProtocol == SecurityProtocols.SaslSsl)
                {
                    if (string.IsNullOrWhiteSpace(configuration.SslCaCertificateLocation))
                    {
                        throw new InvalidOperationException("[SslCaCertificateLocation] is required when Ssl communication is established. You must to set the path to the file containing the CA's (Certification Authority) certificate.");
                    }
                }

                // SaslSsl must pass both this check and the CA path check above.
                if (configuration.SecurityProtocol == SecurityProtocols.SaslSsl || configuration.SecurityProtocol == SecurityProtocols.SaslPlaintext)
                {
                    // Credentials are read through the decoding getters. A malformed SSUN or SSUP
                    // value therefore throws FormatException here, which the catch below does not
                    // handle.
                    if (string.IsNullOrWhiteSpace(configuration.SaslUserName) ||
                        string.IsNullOrWhiteSpace(configuration.SaslUserPassword))
                    {
                        throw new InvalidOperationException("[SaslUserName/SaslUserPassword] are required when some Sasl communication is established. You must to set the user's credentials.");
                    }
                }
            }
            catch (InvalidOperationException ex)
            {
                // Logs the message text with the exception before rethrowing it to the caller of
                // Create.
                _log.PError(ex.GetMesages(), ex);
                throw ex;
            }

            _log.PVerbose(new { configuration.SaslUserName, configuration.TopicName });
            return configuration;
        }
    }
}
