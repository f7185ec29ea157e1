/*
 * Settings for one Kafka channel, read from the channel's JSON. They cover the servers, topic,
 * security protocol, SASL mechanism, CA certificate path and sending options. The SASL user name
 * and password are never serialized under their own names. Their setters store the Base64 form of
 * the UTF-8 text in SSUN and SSUP, and their getters decode it, so the JSON carries only the
 * encoded forms. FailProtectedSending, stored as FSS, and IterationCount are nullable and omitted
 * when null.
 */
using System;
using System.Text;
using Newtonsoft.Json;

namespace EventsFeederImporter.Sdk.Delivery.Channels.Kafka
{
    public class KafkaQueueChannelConfiguration
    {
        public KafkaQueueChannelConfiguration()
        {
        }

        public KafkaQueueChannelConfiguration(string[] bootstrapServers, string topicName)
        {
            BootstrapServers = bootstrapServers;
            TopicName = topicName;
        }

        public string[] BootstrapServers { get; set; }
        public string TopicName { get; set; }

        public SecurityProtocols SecurityProtocol { get; set; }
        public string SslCaCertificateLocation { get; set; }
        public SaslMechanisms SaslMechanism { get; set; }
        [JsonIgnore]
        public string SaslUserName
        {
            get
            {
                if (SecuredSaslUserName != null)
                {
                    // A stored value that is not valid Base64 makes this getter throw
                    // FormatException. Setting "abc" stores "YWJj", and reading gives "abc" back.
                    return Encoding.UTF8.GetString(Convert.FromBase64String(SecuredSaslUserName));
                }

                return null;
            }
            set
            {
                // Null clears the stored form. An empty string stores an empty Base64 string,
                // which reads back as empty.
                if (value != null)
                {
                    SecuredSaslUserName = Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
                }
                else
                {
                    SecuredSaslUserName = null;
                }
            }
        }

        [JsonIgnore]
        public string SaslUserPassword
        {
            get
            {
                if (SecuredSaslUserPassword != null)
                {
                    // Decodes the same way as the user name, and a malformed stored value throws
                    // FormatException in the same way.
                    return Encoding.UTF8.GetString(Convert.FromBase64String(SecuredSaslUserPassword));
                }

                return null;
            }
            set
            {
                if (value != null)
                {
                    SecuredSaslUserPassword = Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
                }
                else
                {
                    SecuredSaslUserPassword = null;
                }
            }
        }

        /// <summary>
        /// Null encoded values are left out of the JSON, so an unset password writes nothing.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, PropertyName = "SSUP")]
        public string SecuredSaslUserPassword { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, PropertyName = "SSUN")]
        public string SecuredSaslUserName { get; set; }

        /// <summary>
        /// KafkaQueueChannel treats null like true; only false turns off per-interval flushing.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, PropertyName = "FSS")]
        public bool? FailProtectedSending { get; set; } = null;

        /// <summary>
        /// The number of messages between flushes on the flushing path; null means 1.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? IterationCount { get; set; } = null;
    }
}
