using EventsFeederImporter.Sdk.Configuration;

namespace EventsFeederImporter.Sdk.AccessControl.WESS
{
    /// <summary>
    /// The Service Bus settings as the WESS PAC endpoint answers them.
    /// </summary>
    public class WESSAzureServiceBusConnectionConfiguration : AzureServiceBusConnectionConfigurationBase
    {
    }
}
