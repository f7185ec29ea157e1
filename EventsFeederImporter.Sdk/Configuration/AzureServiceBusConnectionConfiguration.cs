/*
 * Builds the connection settings for a Service Bus topic subscription, either from four strings
 * given directly or from an access-control response that carries a verb, a URL and headers.
 * FromPacConfiguration logs the verb and URL, then ExtractData fills the settings. The endpoint
 * comes from the URL. The topic and subscription names come from two headers, each reduced by
 * LastNotEmptySegment with a slash separator. The signature comes from the Authorization header. A
 * missing header makes GetHeaderValue throw, so no object is built. The abstract base only carries
 * the four settable strings.
 */
using EventsFeederImporter.Sdk.Configuration.WESS;
using Newtonsoft.Json;
using Polly.CircuitBreaker;
using Serilog;
using System;
using System.Linq;

namespace EventsFeederImporter.Sdk.Configuration
{
    public class AzureServiceBusConnectionConfiguration : AzureServiceBusConnectionConfigurationBase
    {
        private AzureServiceBusConnectionConfiguration(
            string endpoint,
            string topicName,
            string subscriptionName,
            string sharedAccessSignature)
        {
            Endpoint = endpoint;
            TopicName = topicName;
            SubscriptionName = subscriptionName;
            SharedAccessSignature = sharedAccessSignature;
        }

        /// <summary>
        /// A null argument passes the log call but fails in ExtractData, which reads its Url
        /// directly.
        /// </summary>
        public static AzureServiceBusConnectionConfiguration FromPacConfiguration(PandaAccessControlServiceBusConfiguration pacConfiguration)
        {       
            Serilog.Log.Logger.PVerbose(new { pacConfiguration?.Verb, pacConfiguration?.Url });
            var (Endpoint, TopicName, SubscriptionName, SharedAccessSignature) = ExtractData(pacConfiguration);
            return new AzureServiceBusConnectionConfiguration(Endpoint, TopicName, SubscriptionName, SharedAccessSignature);
        }

        public class PandaAccessControlServiceBusConfiguration
        {
            public string Verb { get; set; }
            public string Url { get; set; }
            public Header[] Headers { get; set; }

            public string GetHeaderValue(string headerKey)
            {
                // Keys match without regard to case, and the first match wins when a key repeats.
                // A null Headers array, or an entry with a null Key checked before a match, makes
                // this line throw.
                var header = Headers.FirstOrDefault(h => h.Key.Equals(headerKey, StringComparison.InvariantCultureIgnoreCase));
                if (header == null)
                {
                    throw new InvalidOperationException($"The header [{headerKey}] has not beeen found");
                }
                return header.Value;
            }
        }

        public class Header
        {
            public string Key { get; set; }
            public string Value { get; set; }
        }

        /// <summary>
        /// Takes the four values as given, with no header parsing and no checks.
        /// </summary>
        public static AzureServiceBusConnectionConfiguration Create(
          string endpoint,
          string topicName,
          string suscriptionName,
          string sharedAccessSignature)
        {
            return new AzureServiceBusConnectionConfiguration(endpoint, topicName, suscriptionName, sharedAccessSignature);
        }

        private static (string Endpoint, string TopicName, string SubscriptionName, string SharedAccessSignature) ExtractData(PandaAccessControlServiceBusConfiguration pacConfiguration)
        {
            Serilog.Log.Logger.PVerbose(new { pacConfiguration?.Verb, pacConfiguration?.Url });
            var Endpoint = pacConfiguration.Url;
            // The header key strings are used exactly as written; only letter case is ignored when
            // matching.
            var TopicName = pacConfiguration
                .GetHeaderValue("x-panda-topic")
                .LastNotEmptySegment("/");
            var SubscriptionName = pacConfiguration
                .GetHeaderValue("x-panda-subcription")
                .LastNotEmptySegment("/");
            // The Authorization header value is kept whole as the signature, without splitting or
            // trimming.
            var SharedAccessSignature = pacConfiguration.GetHeaderValue("Authorization");
            return (Endpoint, TopicName, SubscriptionName, SharedAccessSignature);
        }
    }

    public abstract class AzureServiceBusConnectionConfigurationBase
    {
        public string Endpoint { get; set; }

        public string TopicName { get; set; }

        public string SubscriptionName { get; set; }

        public string SharedAccessSignature { get; set; }
    }
}
