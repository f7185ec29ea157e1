/*
 * Fetches the managed Service Bus settings in two steps: first a WESS access token from the
 * auth-service client, then a GET to ManagedEndpoint carrying that token as a bearer header plus
 * the API key header. The GET runs under the retry policy built from MaxRetries. A non-success
 * status is logged with the body and thrown as PandaEventsFeederException, and a success body is
 * deserialized straight into WESSAzureServiceBusConnectionConfiguration.
 */
using EventsFeederImporter.Sdk.AuthService.WESS;
using EventsFeederImporter.Sdk.Configuration.WESS;
using Newtonsoft.Json;
using Polly.Retry;
using Serilog;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace EventsFeederImporter.Sdk.AccessControl.WESS
{
    public class WESSPACServiceClient : IWESSPACServiceClient
    {
        private const string ApiKeyHeader = "X-Api-Key";

        #region Vars
        private readonly HttpClient _httpClient;
        private readonly IWESSAuthServiceClient _authServiceClient;
        private readonly WESSPACConfiguration _configuration;
        private readonly AsyncRetryPolicy<HttpResponseMessage> _defaultRetryPolicy;
        private readonly ILogger _log = Log.Logger;
        #endregion

        public WESSPACServiceClient(HttpClient httpClient, IWESSAuthServiceClient authServiceClient, WESSPACConfiguration configuration)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _authServiceClient = authServiceClient ?? throw new ArgumentNullException(nameof(authServiceClient));
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _defaultRetryPolicy = RetryConstants.SecurityServiceRetryPolicy(_configuration.MaxRetries);
        }

        public async Task<WESSAzureServiceBusConnectionConfiguration> getPACInfo()
        {
            // A token is requested on every call, outside the retry policy, so all retried
            // attempts reuse this one token.
            var token = await _authServiceClient.getWESSToken().ConfigureAwait(false);

            _log.PInfo($"[{GetType().Name}] Requesting PAC info...");
            var response = await _defaultRetryPolicy.ExecuteAsync(() =>
            {
                // The request is created inside the delegate so each retry sends a fresh message.
                var request = new HttpRequestMessage(HttpMethod.Get, _configuration.ManagedEndpoint);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
                request.Headers.Add(ApiKeyHeader, _configuration.Syririo_API_Key);
                return _httpClient.SendAsync(request);
            }).ConfigureAwait(false);

            // Read before the status check so a failure can be logged with the response body.
            var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _log.PError($"[{GetType().Name}] Can not get the PAC info. Response code {response.StatusCode}. {content}", null);
                throw new PandaEventsFeederException($"Error requesting the PAC info (Error : {response.StatusCode})");
            }

            return JsonConvert.DeserializeObject<WESSAzureServiceBusConnectionConfiguration>(content);
        }
    }
}
