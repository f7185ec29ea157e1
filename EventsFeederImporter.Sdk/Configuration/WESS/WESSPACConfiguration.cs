/*
 * Holds an endpoint template and an id stored only as Base64 under WESSCID, and fills the
 * template's PATERN placeholder with the decoded id.
 */
using Newtonsoft.Json;
using System;
using System.Text;

namespace EventsFeederImporter.Sdk.Configuration.WESS
{
    public class WESSPACConfiguration
    {
        private const string PATERN = "{{WG_account_id}}";
        public string Syririo_API_Key { get; set; }

        [JsonIgnore]
        public string WGC_id {
            get
            {
                return (SecuredWGC_id != null) ? Encoding.UTF8.GetString(Convert.FromBase64String(SecuredWGC_id)) : null;
            }
            set
            {
                if (value != null)
                    SecuredWGC_id = Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
                else
                    SecuredWGC_id = null;
            }
        }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, PropertyName = "WESSCID")]
        public string SecuredWGC_id { get; set; }
        public string EndPoint { get; set; }

        /// <summary>
        /// Every occurrence of the placeholder is replaced; a null WGC_id removes it, and a null
        /// EndPoint throws.
        /// </summary>
        [JsonIgnore]
        public string ManagedEndpoint { get { return EndPoint.Replace(PATERN, WGC_id); } }

        public int MaxRetries { get; set; }

    }
}
