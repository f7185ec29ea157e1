/*
 * Holds an endpoint and a retry limit defaulting to Constants.Retries.DefaultMaxRetries.
 */
namespace EventsFeederImporter.Sdk.Configuration
{
    public class PandaAccessControlConfiguration
    {
        public string Endpoint { get; set; }
        public int MaxRetries { get; set; } = Constants.Retries.DefaultMaxRetries;
    }
}
