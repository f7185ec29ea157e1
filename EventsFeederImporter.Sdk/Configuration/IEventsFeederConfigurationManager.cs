/*
 * Reads the feeder configuration and updates it with options, optionally passing a replacement
 * configuration object.
 */
namespace EventsFeederImporter.Sdk.Configuration
{
    public interface IEventsFeederConfigurationManager
    {
        EventsFeederConfiguration ReadConfiguration();
        void UpdateConfiguration(EventsFeederConfiguration pObjConfig, EventsFeederConfigurationOptions options);
        void UpdateConfiguration(EventsFeederConfigurationOptions options);
    }
}
