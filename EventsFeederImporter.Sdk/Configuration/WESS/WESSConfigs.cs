/*
 * Maps region keys to region settings and exposes the entry named by SelectedRegion.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace EventsFeederImporter.Sdk.Configuration.WESS
{
    public class WESSConfigs
    {
        public Dictionary<string, WESSRegionConfig> configs { get; set; }

        [JsonIgnore]
        public string SelectedRegionLiteral
        { 
            // Indexes configs on every read, so an unknown SelectedRegion throws
            // KeyNotFoundException and a null one throws ArgumentNullException.
            get 
            {
                return configs[SelectedRegion].RegionLiteral;
            }
        }

        [JsonIgnore]
        public WESSRegionConfig SelectedRegionConfig
        {
            get
            {
                return configs[SelectedRegion];
            }
        }

        public string SelectedRegion { get; set; }

    }
}
