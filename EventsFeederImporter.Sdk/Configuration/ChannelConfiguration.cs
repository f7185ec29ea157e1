/*
 * Describes one delivery channel entry: a type, a name and the raw JSON settings for that type.
 */
using Newtonsoft.Json.Linq;

namespace EventsFeederImporter.Sdk.Configuration
{
    public class ChannelConfiguration
    {
        public string Type { get; set; }

        public string Name { get; set; }

        public JObject Configuration { get; set; }
    }
}
