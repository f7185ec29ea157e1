/*
 * Settings for one syslog channel, bound from the channel's JSON by Newtonsoft.Json. They cover
 * endpoint, transport, TLS protocols, client certificate source, message format, delimiter, buffer
 * size and fail-protected sending iterations. The certificate password is read and written in
 * plain text through ClientCertificatePassword, while only its Base64 form is serialised.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using Newtonsoft.Json.Linq;
using System.Text;


namespace EventsFeederImporter.Sdk.Delivery.Channels.Syslog
{
    public class SyslogChannelConfiguration
    {
        public SyslogChannelConfiguration()
        {
        }

        public SyslogChannelConfiguration(string host, int port)
        {
            Host = host;
            Port = port;
        }


        public long MaxBufferSize { get; set; }
        public int IterationMs { get; set; }
        /// <summary>
        /// Bound from and written to the JSON key "FSS" rather than the property name, and left out
        /// when null; SyslogChannel treats null like true.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(NullValueHandling = NullValueHandling.Ignore, PropertyName = "FSS")]
        public bool? FailProtectedSending { get; set; }


        public int IterationCount { get; set; }


        public MessageTransportProtocol TransportProtocol { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public SecurityProtocols[] SecureProtocols { get; set; }


        /// <summary>
        /// Read and written as the enum member name, for example "CertStore", and left out of the
        /// JSON when null, which means no client certificate is loaded.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public SyslogCertificateLoadSource? CertLoadSource { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ClientCertificateThumbprint { get; set; }


        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ClientCertificateLocation { get; set; }

        /// <summary>
        /// Excluded from JSON; it derives its value from SecuredClientCertificatePassword. Setting
        /// "ab" stores "YWI=", the Base64 of its UTF-8 bytes, and reading decodes that value back.
        /// A null value stays null both ways.
        /// </summary>
        [JsonIgnore]
        public string ClientCertificatePassword
        {
            get
            {
                return SecuredClientCertificatePassword != null ? Encoding.UTF8.GetString(Convert.FromBase64String(SecuredClientCertificatePassword)) : null;
            }
            set
            {
                if (value != null)
                {
                    SecuredClientCertificatePassword = Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
                }
                else
                {
                    SecuredClientCertificatePassword = null;
                }
            }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string SecuredClientCertificatePassword { get; set; }

        public MessageFormats MessageFormat { get; set; }

        public MessageDelimiters MessageDelimiter { get; set; }
    }
}
