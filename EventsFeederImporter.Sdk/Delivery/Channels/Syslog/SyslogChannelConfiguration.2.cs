using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Text;
using System.Security;

namespace EventsFeederImporter.Sdk.Delivery.Channels.Syslog {
    /// <summary>
    /// Specifies configuration settings for a SyslogChannel
    /// </summary>
    public class SyslogChannelConfiguration {
        /// <summary>
        /// Initializes a new instance of SyslogChannelConfiguration
        /// </summary>
        public SyslogChannelConfiguration() {
        }

        /// <summary>
        /// Initializes a new instance of SyslogChannelConfiguration for a specific configuration
        /// </summary>
        public SyslogChannelConfiguration(string host,int port) {
            Host=host;
            Port=port;
        }

        /// <summary>
        /// Gets or sets a value indicating max buffer capacity for memory.
        /// </summary>
        public long MaxBufferSize { get; set; }

        /// <summary>
        /// Gets or sets a value indicating time interval (in milliseconds) between 
        /// iterations trying to sending data as long as syslog:fSafe parameter is true.
        /// </summary>
        public int IterationMs { get; set; }
        /// <summary>
        /// Gets or sets a value indicating retry sending message when it fails (more time).
        /// </summary>
        [JsonProperty(NullValueHandling=NullValueHandling.Ignore,PropertyName="FSS")]
        public bool? FailProtectedSending { get; set; }

        /// <summary>
        /// Gets or sets a value indicating how many times have to retry until send message successfully as 
        /// default. Retry will finish when syslog:fSafe is false. 
        /// </summary>
        public int IterationCount { get; set; }
        /// <summary>
        /// Gets or sets a value indicating message transport protocol.
        /// </summary>
        public MessageTransportProtocol TransportProtocol { get; set; }

        /// <summary>
        /// Gets or sets a value indicating host address.
        /// </summary>
        public string Host { get; set; }

        /// <summary>
        /// Gets or sets a value indicating port.
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// Gets or sets a value indicating if message protocol secure connection.
        /// </summary>       
        public SecurityProtocols[] SecureProtocols { get; set; }
    
        /// <summary>
        /// Sets a value indicating where client certificate is loaded from.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty(NullValueHandling=NullValueHandling.Ignore)]
        public SyslogCertificateLoadSource? CertLoadSource { get; set; }

        /// <summary>
        /// Sets a value indicating client certificate thumbprint for authenticating to SysLog server.
        /// </summary>
        [JsonProperty(NullValueHandling=NullValueHandling.Ignore)]
        public string ClientCertificateThumbprint { get; set; }

        /// <summary>
        /// Sets a value indicating client certificate path for authenticating to SysLog server.
        /// </summary>
        [JsonProperty(NullValueHandling=NullValueHandling.Ignore)]
        public string ClientCertificateLocation { get; set; }

        /// <summary>
        /// Sets a value indicating client certificate secured password for authenticating to SysLog server.
        /// </summary>
        [JsonIgnore] 
        public string ClientCertificatePassword {
            // This is only Base64 encoding of the UTF-8 bytes; it round-trips exactly, so "abc" is
            // stored as "YWJj".
            get=>SecuredClientCertificatePassword==null
                ?null
                :Encoding.UTF8.GetString(System.Convert.FromBase64String(SecuredClientCertificatePassword));
            // Setting null clears the stored value, so the getter returns null again.
            set {
                if (value != null) {
                    SecuredClientCertificatePassword = System.Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
                } else {
                    SecuredClientCertificatePassword = null;
                }
            }           
        }      

        /// <summary>
        /// Sets a value indicating client certificate for authenticating to SysLog server.
        /// </summary>
        [JsonProperty(NullValueHandling=NullValueHandling.Ignore)]
        public string SecuredClientCertificatePassword { get; set; }
        
        /// <summary>
        /// Gets or sets a value indicating format applied to syslog messages.
        /// </summary>
        public MessageFormats MessageFormat { get; set; }

        /// <summary>
        /// Gets or sets a value indicating the message delimiter in the message serie.
        /// </summary>
        public MessageDelimiters MessageDelimiter { get; set; }
    }
}
