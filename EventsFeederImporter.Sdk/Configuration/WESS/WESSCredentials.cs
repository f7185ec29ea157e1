/*
 * Keeps a client id and secret in JSON only as one Base64 credential of id:secret, and builds an
 * Authorization header from it with the configured scheme.
 */
using Newtonsoft.Json;
using System;
using System.Net.Http.Headers;
using System.Text;

namespace EventsFeederImporter.Sdk.Configuration.WESS
{
    public class WESSCredentials
    {
        [JsonIgnore]
        public string clientId { get; set; }

        [JsonIgnore]
        public string client_secret { get; set; }

        public string auth_schema { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, PropertyName = "WESSUSCR")]
        public string credential
        {
            get
            {
                // Id a and secret b give YTpi; null parts become empty, so this never returns
                // null.
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(clientId + ":" + client_secret));
            }
            set
            {
                try
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        // Splits on every colon, so a secret containing a colon keeps only its
                        // first segment, and a value with no colon fails and is rethrown as
                        // FormatException.
                        var segments = Encoding.UTF8.GetString(Convert.FromBase64String(value)).Split(':');
                        clientId = segments[0];
                        client_secret = segments[1];
                    }
                }
                catch (Exception e)
                {
                    throw new FormatException("Credential configuration load error", e);
                }
            }
        }
        
        public AuthenticationHeaderValue GetAuthenticationHeader()
        {
            return new AuthenticationHeaderValue(auth_schema, credential);
        }

    }
}
