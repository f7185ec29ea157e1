using System;
using System.Threading.Tasks;
using EventsFeederImporter.Sdk.Configuration;

namespace EventsFeederImporter.Sdk.AccessControl
{
    /// <summary>
    /// Fetches the message bus settings, asking for a fresh token through the callback when the
    /// current one is rejected.
    /// </summary>
    public interface IAccessControlClient
    {
        /// <summary>
        /// Gets the Service Bus configuration from the customer PAC using the supplied access token.
        /// </summary>
        /// <param name="accessToken">The current access token (received from device code flow)</param>
        /// <param name="newAccessTokensRequired">Function to provide new tokens if the access token is invalid.</param>
        /// <returns>Service Bus configuration from PAC.</returns>
        Task<AzureServiceBusConnectionConfiguration> GetServiceBusConfigurationAsync(string accessToken, Func<Task<string>> newAccessTokensRequired);
    }
}
