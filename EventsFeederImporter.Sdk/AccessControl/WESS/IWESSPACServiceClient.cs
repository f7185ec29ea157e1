/*
 * Declares one parameterless async call returning a Service Bus connection configuration.
 */
using System.Threading.Tasks;

namespace EventsFeederImporter.Sdk.AccessControl.WESS

{
    public interface IWESSPACServiceClient
    {

        Task<WESSAzureServiceBusConnectionConfiguration> getPACInfo();

    }

}
