/*
 * Reads, updates and writes a JSON configuration file whose path is fixed at construction, using
 * Json.NET in both directions. An update either reads the file afresh or takes a configuration the
 * caller already holds, applies each option that is set, and writes the whole object back only if
 * some option was applied. Delivery channel options are merged into the first NoOp formatter. For
 * each of the LocalDisk, Kafka and Syslog types, the existing channels of that type are first read
 * for settings to carry over, then removed and replaced by channels built from the options. The
 * static ConfigurationPath helper works out where the file lives relative to the application base
 * directory.
 */
namespace EventsFeederImporter.Sdk.Configuration
{
    /*Using Declarations*/
    using Delivery.Channels.Kafka;
    using Delivery.Channels.LocalDisk;
    using Delivery.Channels.Syslog;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Serilog;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;




    /// <seealso cref="EventsFeederImporter.Sdk.Configuration.IEventsFeederConfigurationManager" />
    public class EventsFeederConfigurationManager : IEventsFeederConfigurationManager
    {
        /*Private member variables  ============================================================================*/
        #region Private Member Variables
        private const string DefaultConfigFileName = "configuration.json";

        /// <summary>
        /// Set once by the constructor; every read and write in this class goes to this single
        /// file.
        /// </summary>
        private readonly string _configurationFilePath;
        /// <summary>
        /// Captures the global Serilog logger when the instance is created. The static methods
        /// below use Log.Logger directly, so they see a later replacement of the global logger and
        /// this field does not.
        /// </summary>
        private readonly ILogger _log = Log.Logger;
        #endregion //Private Member Variables

        /*Constructors  ========================================================================================*/
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="EventsFeederConfigurationManager"/> class.
        /// </summary>
        /// <param name="configurationFilePath">The configuration file path.</param>
        /// <exception cref="ArgumentNullException">configurationFilePath</exception>
        public EventsFeederConfigurationManager(string configurationFilePath)
        {
            Traze.PVerbose(_log, new { configurationFilePath });
            // Empty and whitespace-only paths are rejected just like null, all with
            // ArgumentNullException, and the error is logged before the throw.
            if (string.IsNullOrWhiteSpace(configurationFilePath))
            {
                Traze.PError(_log, "ArgumentNullException");  
                throw new ArgumentNullException(nameof(configurationFilePath));
            }

            _configurationFilePath = configurationFilePath;
        }
        #endregion //Constructors


        /*Public methods ==========================================================================================*/
        #region Public Methods
        /// <summary>
        /// Reads the configuration.
        /// </summary>
        public EventsFeederConfiguration ReadConfiguration()
        {
            Traze.PVerbose(_log);  
            // The file is read and parsed on every call with no caching, so each call sees the
            // current contents; a missing file surfaces as the exception File.ReadAllText throws.
            return JsonConvert.DeserializeObject<EventsFeederConfiguration>(File.ReadAllText(_configurationFilePath));
        }

        /// <summary>
        /// Updates the configuration.
        /// </summary>
        /// <param name="options">The options.</param>
        public void UpdateConfiguration(EventsFeederConfigurationOptions options)
        {
            Traze.PVerbose(_log);
            // Reading first means the update starts from what is on disk, not from a copy the
            // caller holds. The read happens even when options is null, which the overload below
            // then ignores.
            var configuration = this.ReadConfiguration();
            this.UpdateConfiguration(configuration, options);
        }


        /// <summary>
        /// Configurations the path.
        /// </summary>
        /// <param name="servicePath">The service path.</param>
        public static string ConfigurationPath(string servicePath)
        {
            Traze.PVerbose(Log.Logger, new { servicePath });
            string configurationFile;
            // Only null or empty falls back to the base directory; a whitespace-only value goes
            // down the relative branch.
            if (!string.IsNullOrEmpty(servicePath))
            {
                if (Path.IsPathRooted(servicePath))
                {
                    // Rooted example: "C:\svc" gives "C:\svc\configuration.json", whatever
                    // directory the application runs from.
                    configurationFile = Path.Combine(servicePath, DefaultConfigFileName);
                }
                else
                {
                    // Relative example: "svc" resolves to configuration.json inside the svc folder
                    // under the application base directory, not under the current working
                    // directory.
                    configurationFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, servicePath, DefaultConfigFileName);
                }
            }
            else
            {
                configurationFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DefaultConfigFileName);
            }
            Traze.PVerbose(Log.Logger, new { configurationFile });
            return configurationFile;
        }
        #endregion //Public Methods

        /*Private methods  =====================================================================================*/
        #region Private Methods
        private static LocalDiskChannelConfiguration GetLocalDiskConfig(FormatterConfiguration pObjConfg)
        {
            // Only the first LocalDisk channel is looked at. The ?. guards cover the case where no
            // channel of this type exists, or no channels at all, and the result is then null.
            return pObjConfg.Channels?.Where(c => c.Type == "LocalDisk")?.FirstOrDefault()?.Configuration.ToObject<LocalDiskChannelConfiguration>();
        }
        /// <summary>
        /// Same lookup as GetLocalDiskConfig, but for the first Syslog channel; the result is null
        /// when there is none.
        /// </summary>
        private static SyslogChannelConfiguration GetSyslogConfig(FormatterConfiguration pObjConfg)
        {
            return pObjConfg.Channels?.Where(c => c.Type == "Syslog")?.FirstOrDefault()?.Configuration.ToObject<SyslogChannelConfiguration>();
        }
        /// <summary>
        /// Same lookup for the first Kafka channel, with null when there is none.
        /// </summary>
        private static KafkaQueueChannelConfiguration GetKafkaConfig(FormatterConfiguration pObjConfg)
        {
            return pObjConfg.Channels?.Where(c => c.Type == "Kafka")?.FirstOrDefault()?.Configuration.ToObject<KafkaQueueChannelConfiguration>();
        }
        #endregion //Private Methods

        /*Interface Implementations ============================================================================*/
        #region Interface Implementations
        /// <summary>
        /// Updates the configuration.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        /// <param name="options">The options.</param>
        public void UpdateConfiguration(EventsFeederConfiguration configuration, EventsFeederConfigurationOptions options)
        {
            // The ?. operators let this log call run before the null check below.
            Traze.PVerbose(Log.Logger, new { options?.IsInit, options?.transportType, options?.UnattendedMode });
            // A null options object is a no-op: nothing changes and nothing is written.
            if (options == null)
            {
                return;
            }
            // Set whenever an option is assigned, not only on a real change, so passing a value
            // equal to the stored one still causes a write.
            var dirty = false;

            if (options.transportType.HasValue)
            {
                // Assumes the configuration already has an AzureServiceBus section; only its
                // transport type is replaced.
                configuration.AzureServiceBus.transportType = options.transportType.Value;
                dirty = true;
            }
            if (options.UnattendedMode.HasValue)
            {
                configuration.UnattendedMode = options.UnattendedMode.Value;
                dirty = true;
            }
            // Null, empty or whitespace OAuth values count as not given, so this method can set
            // Scope, ClientId or ClientSecret but never clear them. PandaAuthService must exist
            // when any of them is given.
            if (!string.IsNullOrWhiteSpace(options.OAuthScope))
            {
                configuration.PandaAuthService.Scope = options.OAuthScope;
                dirty = true;
            }

            if (!string.IsNullOrWhiteSpace(options.OAuthClientId))
            {
                configuration.PandaAuthService.ClientId = options.OAuthClientId;
                dirty = true;
            }
            if (!string.IsNullOrWhiteSpace(options.OAuthClientSecrect))
            {
                configuration.PandaAuthService.ClientSecret = options.OAuthClientSecrect;
                dirty = true;
            }

            // Proxy has three outcomes: a given proxy replaces the stored one, no proxy with
            // IsInit set clears it, and no proxy otherwise keeps it.
            if (options.Proxy != null)
            {
                configuration.Proxy = options.Proxy;
                dirty = true;
            }
            else if (options.IsInit)
            {
                configuration.Proxy = null;
                dirty = true;
            }

            // Only the refresh token is compared. Example: with "abc" stored, giving "abc" changes
            // nothing and does not mark dirty. Giving "xyz" stores it and stamps ObtainedAtUtcDate
            // with the current UTC time, creating the Tokens object first if the configuration had
            // none.
            if (options.OAuthTokens != null)
            {
                var mergeTokens = configuration.Tokens ?? new InitialTokens();
                var refreshToken = options.OAuthTokens.RefreshToken;
                if (mergeTokens.RefreshToken != refreshToken)
                {
                    mergeTokens.RefreshToken = refreshToken;
                    mergeTokens.ObtainedAtUtcDate = DateTime.UtcNow;
                    configuration.Tokens = mergeTokens;
                    dirty = true;
                }
            }

            // A null or empty channel dictionary leaves all delivery settings alone. A non-empty
            // one rewrites every channel type handled below, so a type missing from the dictionary
            // loses its existing channels.
            if (options.DeliveryChannels != null && options.DeliveryChannels.Any())
            {
                // The first NoOp formatter entry is used as the base for channel updates; other
                // formatters are left as they are.
                var noOpFormatterConfiguration = configuration.Delivery?.FirstOrDefault(f => f.Type == "NoOp");
                if (noOpFormatterConfiguration == null)
                {
                    // With no NoOp formatter yet, one named "Default" is created to hold the
                    // channels.
                    noOpFormatterConfiguration = new FormatterConfiguration
                    {
                        Type = "NoOp",
                        Name = "Default",
                    };
                }

                // The non-short-circuit | makes all three updates run; with || the first true
                // result would skip the rest. Each update returns true, so channelsDirty is true
                // whenever this block runs.
                var channelsDirty = UpdateLocalDiskChannelConfigurations(options, noOpFormatterConfiguration) 
                    | UpdateKafkaChannelConfigurations(options, noOpFormatterConfiguration)
                    | UpdateSyslogChannelConfigurations(options, noOpFormatterConfiguration);

                if (channelsDirty)
                {
                    if (configuration.Delivery != null)
                    {
                        // Every NoOp formatter is removed and the updated one is appended last.
                        // Any NoOp formatters after the first are therefore dropped, and the kept
                        // one moves to the end of the array while the other formatters keep their
                        // relative order.
                        var formatterConfigurations = configuration.Delivery.ToList();
                        formatterConfigurations.RemoveAll(f => f.Type == "NoOp");
                        formatterConfigurations.Add(noOpFormatterConfiguration);
                        configuration.Delivery = formatterConfigurations.ToArray();
                    }
                    else
                    {
                        // With no Delivery array, the NoOp formatter (possibly the one just
                        // created above) becomes its only entry.
                        configuration.Delivery = new[] { noOpFormatterConfiguration };
                    }
                    dirty = true;
                }
            }

            if (!dirty) 
            { 
                return; 
            }
            // Reached only when some option was applied; the whole configuration is written, not
            // just the changed fields.
            this.WriteConfiguration(configuration);
        }

        private static bool UpdateLocalDiskChannelConfigurations(EventsFeederConfigurationOptions options, FormatterConfiguration noOpFormatterConfiguration)
        {
            Traze.PVerbose(Log.Logger, new { noOpFormatterConfiguration?.Type, noOpFormatterConfiguration?.Name });
            // Values under "LocalDisk" must be LocalDiskConfigOptions, or Cast throws. Dictionary
            // keys are unique, so this array holds at most one entry and the channel below is
            // always named LD1.
            var localDiskConfigOptions = options.DeliveryChannels
                                                            .Where(c => c.Key == "LocalDisk")
                                                            .Select(d => d.Value)
                                                            .Cast<EventsFeederConfigurationOptions.LocalDiskConfigOptions>()
                                                            .ToArray();
            
            // Existing LocalDisk settings are read before the old channels are removed further
            // down; reversing that order would lose them and fall back to the defaults.
            var ldo = GetLocalDiskConfig(noOpFormatterConfiguration);

            var ldChannelConfigurations = new List<ChannelConfiguration>();
            if (localDiskConfigOptions.Any())
            {
                Traze.PVerbose(Log.Logger, new { localDiskConfigOptions });
                var index = 0;
                foreach (var localDiskConfigOption in localDiskConfigOptions)
                {
                    index++;
                    // The new channel keeps the split mode and size limits of the existing
                    // LocalDisk channel: an Hour split becomes "1h" and any other mode "1m".
                    // Without an existing channel the defaults are "1m", 102400 bytes per file and
                    // 1024 MB per directory.
                    var localDiskChannelConfiguration = new LocalDiskChannelFactory.Configuration
                    {
                        FullPath = localDiskConfigOption.DropFolder,
                        FileExtension = localDiskConfigOption.FileExtension,
                        FileSplitFormat = ldo != null
                                            ? (ldo.FileSplitFormat == FileSplitMode.Hour ? "1h" : "1m")
                                            : "1m",
                        FileSizeLimitInBytes = ldo?.FileSizeLimitInBytes ?? 102400,
                        DirectoryMaxSizeInMb = ldo?.DirectoryMaxSizeInMb ?? 1024,
                    };

                    ldChannelConfigurations.Add(
                        new ChannelConfiguration
                        {
                            Type = "LocalDisk",
                            Name = "LD" + index.ToString(),
                            Configuration = JObject.FromObject(localDiskChannelConfiguration),
                        });
                }
            }
            // A formatter with no channels is treated as having an empty list.
            var existingChannelConfigurations = (noOpFormatterConfiguration.Channels ?? new ChannelConfiguration[] { }).ToList();

            // ToList takes a snapshot of the matches first; removing from
            // existingChannelConfigurations while enumerating a Where over it directly would throw
            // InvalidOperationException.
            existingChannelConfigurations.Where(c => c.Type == "LocalDisk")
                                        .ToList()
                                        .ForEach(c =>
                                        {
                                            existingChannelConfigurations.Remove(c);
                                        });

            if (ldChannelConfigurations.Count > 0)
            {
                existingChannelConfigurations.AddRange(ldChannelConfigurations);
            }

            // Channels of other types stay in their order and the rebuilt LocalDisk channels go
            // last; with no LocalDisk option, the LocalDisk channels are simply gone.
            noOpFormatterConfiguration.Channels = existingChannelConfigurations.ToArray();
            Traze.PVerbose(Log.Logger, new { noOpFormatterConfiguration?.Type, noOpFormatterConfiguration?.Name });
            return true;
        }

        private static bool UpdateKafkaChannelConfigurations(EventsFeederConfigurationOptions options, FormatterConfiguration noOpFormatterConfiguration)
        {
            Traze.PVerbose(Log.Logger, new { noOpFormatterConfiguration?.Type, noOpFormatterConfiguration?.Name });
            // Values under "Kafka" must be KafkaConfigOptions; as with LocalDisk, there is at most
            // one.
            var kafkaConfigOptions = options.DeliveryChannels
                                                            .Where(c => c.Key == "Kafka")
                                                            .Select(d => d.Value)
                                                            .Cast<EventsFeederConfigurationOptions.KafkaConfigOptions>()
                                                            .ToArray();
            var kafkaChannelConfigurations = new List<ChannelConfiguration>();

            // Read before the existing Kafka channels are removed, so IterationCount and
            // FailProtectedSending carry over; with no existing Kafka channel both are null.
            var kco = GetKafkaConfig(noOpFormatterConfiguration);
            if (kafkaConfigOptions.Any())
            {
                foreach (var kafkaConfigOption in kafkaConfigOptions)
                {
                    // Endpoints are split on commas without trimming: "a:9092,b:9092" gives two
                    // servers, while "a:9092, b:9092" keeps a leading space on the second.
                    // Protocol and SaslMechanism must match an enum member name exactly, because
                    // this Enum.Parse overload is case-sensitive and throws on unknown names.
                    // Empty values mean None and Plain.
                    var kafkaChannelConfiguration = new KafkaQueueChannelConfiguration
                    {
                        BootstrapServers = kafkaConfigOption.Enpoints.Split(new[] { ',' }),
                        TopicName = kafkaConfigOption.TopicName,
                        SecurityProtocol = string.IsNullOrEmpty(kafkaConfigOption.Protocol) ? Delivery.Channels.Kafka.SecurityProtocols.None : (Delivery.Channels.Kafka.SecurityProtocols)Enum.Parse(typeof(Delivery.Channels.Kafka.SecurityProtocols), kafkaConfigOption.Protocol),
                        SslCaCertificateLocation = kafkaConfigOption.CaSslCertificateLocation,
                        SaslMechanism = string.IsNullOrEmpty(kafkaConfigOption.SaslMechanism) ? SaslMechanisms.Plain : (SaslMechanisms)Enum.Parse(typeof(SaslMechanisms), kafkaConfigOption.SaslMechanism),
                        SaslUserName = kafkaConfigOption.SaslUserName,
                        SaslUserPassword = kafkaConfigOption.SaslUserPassword,
                        IterationCount = kco?.IterationCount,
                        FailProtectedSending = kco?.FailProtectedSending,
                    };

                    // The channel is named after its topic.
                    kafkaChannelConfigurations.Add(
                        new ChannelConfiguration
                        {
                            Type = "Kafka",
                            Name = kafkaConfigOption.TopicName,
                            Configuration = JObject.FromObject(kafkaChannelConfiguration),
                        });
                }
            }

            var existingChannelConfigurations = (noOpFormatterConfiguration.Channels ?? new ChannelConfiguration[] { }).ToList();

            existingChannelConfigurations.Where(c => c.Type == "Kafka")
                                        .ToList()
                                        .ForEach(c => { existingChannelConfigurations.Remove(c); });

            if (kafkaChannelConfigurations.Count > 0)
            {
                existingChannelConfigurations.AddRange(kafkaChannelConfigurations);
            }

            noOpFormatterConfiguration.Channels = existingChannelConfigurations.ToArray();
            return true;
        }

        private static bool UpdateSyslogChannelConfigurations(EventsFeederConfigurationOptions options, FormatterConfiguration noOpFormatterConfiguration)
        {
            Traze.PVerbose(Log.Logger, new { noOpFormatterConfiguration?.Type, noOpFormatterConfiguration?.Name });
            var syslogConfigOptions = options.DeliveryChannels
                                                            .Where(c => c.Key == "Syslog")
                                                            .Select(d => d.Value)
                                                            .Cast<EventsFeederConfigurationOptions.SyslogConfigOptions>()
                                                            .ToArray();

            // Read before the existing Syslog channels are removed, as with the LocalDisk and
            // Kafka settings.
            var sco = GetSyslogConfig(noOpFormatterConfiguration);
            var syslogChannelConfigurations = new List<ChannelConfiguration>();
            if (syslogConfigOptions.Any())
            {
                foreach (var syslogConfigOption in syslogConfigOptions)
                {
                    // For buffer size and iteration settings, a value on the existing Syslog
                    // channel wins over the options. For example, a stored MaxBufferSize of 4096
                    // and an option of 2048 give 4096. An empty MessageFormat means Rfc5424, and
                    // the single SecureProtocols value is wrapped in a one-element array.
                    var syslogChannelConfiguration  = new SyslogChannelConfiguration
                    {
                        MessageFormat       = string.IsNullOrEmpty(syslogConfigOption.MessageFormat) 
                                                ? MessageFormats.Rfc5424
                                                : (MessageFormats)Enum.Parse(typeof(MessageFormats), syslogConfigOption.MessageFormat),
                        MessageDelimiter    = syslogConfigOption.MessageDelimiter,
                        Host                = syslogConfigOption.Host,
                        Port                = syslogConfigOption.Port,
                        MaxBufferSize       = sco?.MaxBufferSize ?? syslogConfigOption.MaxBufferSize,
                        IterationCount      = sco?.IterationCount ?? syslogConfigOption.IterationCount,
                        IterationMs         = sco?.IterationMs ?? syslogConfigOption.IterationMs,
                        FailProtectedSending = sco?.FailProtectedSending,
                        TransportProtocol   = syslogConfigOption.TransportProtocol,
                        SecureProtocols     = new [] { syslogConfigOption.SecureProtocols },
                        CertLoadSource      = syslogConfigOption.CertLoadSource,
                        ClientCertificateThumbprint = syslogConfigOption.ClientCertificateThumbprint,
                        ClientCertificateLocation   = syslogConfigOption.ClientCertificateLocation,
                        ClientCertificatePassword   = syslogConfigOption.ClientCertificatePassword,
                    };

                    // Named from the port, so port 514 gives "Syslog514".
                    syslogChannelConfigurations.Add(
                        new ChannelConfiguration
                        {
                            Type = "Syslog",
                            Name = "Syslog" + syslogConfigOption.Port.ToString(),
                            Configuration = JObject.FromObject(syslogChannelConfiguration),
                        });
                }
            }

            var existingChannelConfigurations = (noOpFormatterConfiguration.Channels ?? new ChannelConfiguration[] { }).ToList();

            existingChannelConfigurations.Where(c => c.Type == "Syslog")
                                        .ToList()
                                        .ForEach(c => { existingChannelConfigurations.Remove(c); });

            if (syslogChannelConfigurations.Count > 0)
            {
                existingChannelConfigurations.AddRange(syslogChannelConfigurations);
            }

            noOpFormatterConfiguration.Channels = existingChannelConfigurations.ToArray();
            return true;
        }

        private void WriteConfiguration(EventsFeederConfiguration configuration)
        {
            Traze.PVerbose(Log.Logger);
            // Indented output keeps the file readable by people; File.WriteAllText replaces the
            // whole file rather than patching it.
            var text = JsonConvert.SerializeObject(configuration, Newtonsoft.Json.Formatting.Indented);
            File.WriteAllText(this._configurationFilePath, text);
        }
        #endregion //Interface Implementations
    }
}
