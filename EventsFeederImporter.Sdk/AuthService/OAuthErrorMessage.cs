/*
 * Maps the error, error_description and error_uri fields of an OAuth error body. The device-token
 * poll reads Code to tell authorization_pending apart from errors that end polling.
 */
using Newtonsoft.Json;

namespace EventsFeederImporter.Sdk.AuthService
{
    public class OAuthErrorMessage
    {
        [JsonProperty(PropertyName = "error")]
        public string Code { get; set; }

        [JsonProperty(PropertyName = "error_description")]
        public string Description { get; set; }

        [JsonProperty(PropertyName = "error_uri")]
        public string Uri { get; set; }

        public static OAuthErrorMessage Deserialize(string content)
        {
            return JsonConvert.DeserializeObject<OAuthErrorMessage>(content);
        }

    }
}
