namespace EventsFeederImporter.Sdk.Configuration
{
    using EventsFeederImporter.Sdk.AuthService;
    using EventsFeederImporter.Sdk.Delivery.Channels.Syslog;
    using Microsoft.Azure.ServiceBus;
    using System.Collections.Generic;

    /// <summary>
    /// Setup choices applied over the stored file. Unset members leave the stored values alone,
    /// except Proxy when IsInit is set.
    /// </summary>
    public class EventsFeederConfigurationOptions
    {
        #region Childs Classes
        public class LocalDiskConfigOptions
        {
            public string DropFolder { get; set; }
            public string FileExtension { get; set; }
        }

        public class KafkaConfigOptions
        {
            /// <summary>
            /// Comma-separated list of bootstrap servers.
            /// </summary>
            public string Enpoints { get; set; }
            public string TopicName { get; set; }
            /// <summary>
            /// Must be a SecurityProtocols member name, or empty for None.
            /// </summary>
            public string Protocol { get; set; }
            public string SaslMechanism { get; set; }
            public string CaSslCertificateLocation { get; set; }
            public string SaslUserName { get; set; }
            public string SaslUserPassword { get; set; }
            /// <summary>
            /// Not read by the manager. The Kafka iteration count is taken only from the stored
            /// channel.
            /// </summary>
            public int IterationCount { get; set; } = 1;
        }

        public class SyslogConfigOptions
        {
            public MessageTransportProtocol TransportProtocol { get; set; }
            /// <summary>
            /// Used only when no Syslog channel is already stored. The same holds for IterationMs
            /// and IterationCount.
            /// </summary>
            public long MaxBufferSize { get; set; } = 2048;

            /// <summary>
            /// Must be a MessageFormats member name, or empty for Rfc5424.
            /// </summary>
            public string MessageFormat { get; set; }
            public MessageDelimiters MessageDelimiter { get; set; }

            public string Host { get; set; }
            public int Port { get; set; }

            public int IterationMs { get; set; } = 10;
            public int IterationCount { get; set; } = 10;

            /// <summary>
            /// Wrapped into a one-element array when the channel is built.
            /// </summary>
            public SecurityProtocols SecureProtocols { get; set; }
            
            public SyslogCertificateLoadSource? CertLoadSource { get; set; }
            public string ClientCertificateThumbprint { get; set; }
            public string ClientCertificateLocation { get; set; }
            public string ClientCertificatePassword { get; set; }

        }
        #endregion //Child Classes



        /*Public properties ======================================================================================*/
        #region Public Properties
        public bool IsInit { get; set; }
        /// <summary>
        /// Gets or sets the proxy.
        /// </summary>
        /// <value>
        /// The proxy.
        /// </value>
        public ProxyConfiguration Proxy { get; set; }

        /// <summary>
        /// Gets or sets the type of the transport.
        /// </summary>
        /// <value>
        /// The type of the transport.
        /// </value>
        public TransportType? transportType { get; set; }

        /// <summary>
        /// Gets or sets the OAuth scope.
        /// </summary>
        /// <value>
        /// The OAuth scope.
        /// </value>
        public string OAuthScope { get; set; }

        /// <summary>
        /// Gets or sets the OAuth tokens.
        /// </summary>
        /// <value>
        /// The OAuth tokens.
        /// </value>
        public TokensInfo OAuthTokens { get; set; }

        /// <summary>
        /// Gets or sets the o authentication client identifier.
        /// </summary>
        /// <value>
        /// The o authentication client identifier.
        /// </value>
        public string OAuthClientId { get; set; }

        /// <summary>
        /// Gets or sets the o authentication client secrect.
        /// </summary>
        /// <value>
        /// The o authentication client secrect.
        /// </value>
        public string OAuthClientSecrect { get; set; }

        /// <summary>
        /// Gets or sets the unattended mode.
        /// </summary>
        /// <value>
        /// The unattended mode.
        /// </value>
        public bool? UnattendedMode { get; set; }

        /// <summary>
        /// Gets or sets the delivery channels.
        /// </summary>
        /// <value>
        /// The delivery channels.
        /// </value>
        public Dictionary<string, object> DeliveryChannels { get; set; }

        #endregion //Public Properties
    }
}
