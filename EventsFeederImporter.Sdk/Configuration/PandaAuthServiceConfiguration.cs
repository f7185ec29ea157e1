/*
 * Holds token and device-code endpoints, client id, secret and scope, plus a retry limit that
 * defaults to Constants.Retries.DefaultMaxRetries.
 */
namespace EventsFeederImporter.Sdk.Configuration
{
    public class PandaAuthServiceConfiguration
    {
        public string TokenEndpoint { get; set; }
        public string DeviceCodeEndpoint { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string Scope { get; set; }
        public int MaxRetries { get; set; } = Constants.Retries.DefaultMaxRetries;
    }
}
