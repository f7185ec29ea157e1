/*
 * Carries a region's token endpoint, grant type, client credentials and retry limit as loaded from
 * JSON.
 */
namespace EventsFeederImporter.Sdk.Configuration.WESS
{
    public class WESSPandaAuthServiceConfiguration
    {
        public WESSCredentials credentials { get; set; }
        public string token_endpoint { get; set; }
        public string grant_type { get; set; }

        public int MaxRetries { get; set; }
    }
}
