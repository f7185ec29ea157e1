/*
 * Bundles one region's auth-service settings, WESSPACConfiguration settings and region literal;
 * null members are left out when serialized.
 */
using Newtonsoft.Json;

namespace EventsFeederImporter.Sdk.Configuration.WESS
{
    public class WESSRegionConfig
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public WESSPandaAuthServiceConfiguration WESSAuthServiceConfiguration { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public WESSPACConfiguration WESSPACConfiguration { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string RegionLiteral { get; set; }

    }
}
