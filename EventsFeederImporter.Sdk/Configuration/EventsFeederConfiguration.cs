/*
 * Root settings for the feeder, deserialized with Newtonsoft.Json. It holds platform and mode
 * flags, tokens, authentication and access-control settings, Service Bus settings, delivery
 * formatters, proxy settings and logging options. Members marked JsonIgnore are computed. Two read
 * through the selected region of WESSConfiguration, and one reports whether a proxy is set.
 * Members marked NullValueHandling.Ignore are left out when null.
 */
using EventsFeederImporter.Sdk.Configuration.WESS;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Serilog.Events;
using System;

namespace EventsFeederImporter.Sdk.Configuration
{
    public class EventsFeederConfiguration
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? WESSplatform { get; set; } = false;
        public bool UnattendedMode { get; set; }
        public bool DisableCertificateValidation { get; set; } = false;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public InitialTokens Tokens { get; set; }

        public  WESSConfigs WESSConfiguration { get; set; }
        [JsonIgnore]
        public WESSPandaAuthServiceConfiguration SelectedWESSAuthServiceConfiguration { get => WESSConfiguration?.SelectedRegionConfig?.WESSAuthServiceConfiguration; }
        [JsonIgnore]
        public WESSPACConfiguration SelectedWESSPACConfiguration { get => WESSConfiguration?.SelectedRegionConfig?.WESSPACConfiguration; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public PandaAuthServiceConfiguration PandaAuthService { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public PandaAccessControlConfiguration PandaAccessControl { get; set; }
        public AzureServiceBusConfiguration AzureServiceBus { get; set; }
        public FormatterConfiguration[] Delivery { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public ProxyConfiguration Proxy { get; set; }
        [JsonIgnore]
        public bool HasProxyConfiguration { get => Proxy != null; }

        [JsonConverter(typeof(StringEnumConverter))]
        public LogEventLevel TrazeLevel { get; set; } = LogEventLevel.Error;

        /// <summary>
        /// The default depends on OperatingSystem.Current.IsLinux when the object is built: a slash
        /// path on Linux and a backslash path elsewhere.
        /// </summary>
        public string LogsPath { get; set; } = OperatingSystem.Current.IsLinux ? @"/log/log.txt" : @"\log\log.txt";

        /// <summary>
        /// The default is 1024 * 1024 = 1,048,576, in the kilobytes the name gives.
        /// </summary>
        public int? LogFileSizeLimitKBytes { get; set; } = 1024 * 1024;

        public int LogRetainedFileCountLimit { get; set; } = 10;

        public int Interval { get; set; } = 3;
    }
}
