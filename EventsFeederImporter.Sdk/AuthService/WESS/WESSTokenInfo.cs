using Newtonsoft.Json;

namespace EventsFeederImporter.Sdk.AuthService.WESS
{
    /// <summary>
    /// The answer of the WESS token endpoint.
    /// </summary>
    public class WESSTokenInfo
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }
    }
}
