using System.Threading.Tasks;

namespace EventsFeederImporter.Sdk.AuthService
{
    /// <summary>
    /// Gets OAuth2 Access tokens and refresh it.
    /// </summary>
    public interface IAuthServiceClient
    {
        /// <summary>
        /// Refreshes a Access token.
        /// </summary>
        /// <exception cref="HttpRequestException">The send failed due to underlying exceptions, such as DNS lookup failure, connection failure, timeout or error status code. Inspect the exception InnerException for more details.</exception>
        /// <exception cref="PandaEventsFeederException">The call to Token endpoint don't answer with a successful response</exception>
        Task<TokensInfo> RefreshTokenAsync(string refreshToken);

        /// <summary>
        /// Request access for this device
        /// </summary>
        /// <exception cref="HttpRequestException">The send failed due to underlying exceptions, such as DNS lookup failure, connection failure, timeout or error status code. Inspect the exception InnerException for more details.</exception>
        /// <exception cref="PandaEventsFeederException">The call to DeviceCodeEndpoint don't answer with a successful response</exception>
        Task<DeviceUserCodeResponse> DeviceAuthorizationAsync(string scopes);

        /// <summary>
        /// Requests an access token using a out-of-band device code obtained by consumer.
        /// Consumer must wait a Interval in seconds before call this method to know
        /// given domain user has been authorized.
        /// If Domain user doesn't authorize this device, this method waits untill device code expiration 
        /// which is in ExpiresIn seconds. 
        /// Polling is aborted by this method on device code expired by calling callback
        /// </summary>
        /// <exception cref="PandaEventsFeederException">The call to DeviceCodeEndpoint don't answer with a successful response</exception>
        Task<TokensInfo> GetDeviceAccessTokenAsync(string deviceCode);

        /// <summary>
        /// Acquire Access Token using credentials flow
        /// </summary>
        /// <param name="userName">Domain user name id</param>
        /// <exception cref="HttpRequestException">The send failed due to underlying exceptions, such as DNS lookup failure, connection failure, timeout or error status code. Inspect the exception InnerException for more details.</exception>
        /// <exception cref="PandaEventsFeederException">The call to Token endpoint don't answer with a successful response</exception>
        Task<TokensInfo> ExchangeUserCredentialForAccessTokenAsync(string userName, string userPassword, string requestedScopes);
    }
}
