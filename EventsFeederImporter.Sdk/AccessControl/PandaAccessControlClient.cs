/*
 * Fetches the Service Bus connection settings from the access-control endpoint with a bearer
 * token, sending each try through the retry policy built from MaxRetries. If the final response is
 * 401, it asks the caller's callback for a fresh access token and repeats the request once. Any
 * non-success status after that is logged with the body and thrown as PandaEventsFeederException.
 * A success body is deserialized into the PAC shape and converted by FromPacConfiguration.
 */
using EventsFeederImporter.Sdk.Configuration;
using Newtonsoft.Json;
using Polly.Retry;
using Serilog;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace EventsFeederImporter.Sdk.AccessControl
{
    public class PandaAccessControlClient : IAccessControlClient
    {
        #region Vars
        private readonly HttpClient _httpClient;
        private readonly PandaAccessControlConfiguration _configuration;
        private readonly AsyncRetryPolicy<HttpResponseMessage> _defaultRetryPolicy;
        private readonly ILogger _log = Log.Logger;
        #endregion

        public PandaAccessControlClient(HttpClient httpClient, PandaAccessControlConfiguration configuration)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            // Built once per client and reused by both the first request and the repeat after a
            // 401.
            _defaultRetryPolicy = RetryConstants.SecurityServiceRetryPolicy(_configuration.MaxRetries);
        }

        public async Task<AzureServiceBusConnectionConfiguration> GetServiceBusConfigurationAsync(string accessToken, Func<Task<string>> newAccessTokensRequired)
        {
            _log.PInfo($"[{GetType().Name}] Requesting ServiceBus configuration...");

            var response = await _defaultRetryPolicy.ExecuteAsync(() => RequestServiceBusConfigurationAsync(accessToken)).ConfigureAwait(false);
            // Only one refresh round is made: a second 401 falls through to the error branch below
            // rather than asking for another token.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                _log.PInfo($"[{GetType().Name}] Access token rejected");
                accessToken = await newAccessTokensRequired().ConfigureAwait(false);
                response = await _defaultRetryPolicy.ExecuteAsync(() => RequestServiceBusConfigurationAsync(accessToken)).ConfigureAwait(false);
            }

            // The body is read before the status check so the error log can include it.
            var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _log.PError($"[{GetType().Name}] Can not get the ServiceBus configuration from Access Control. Response code {response.StatusCode}. {content}", null);
                throw new PandaEventsFeederException($"Error requesting the ServiceBus configuration at Access Control (Error : {response.StatusCode})");
            }

            return AzureServiceBusConnectionConfiguration.FromPacConfiguration(
                JsonConvert.DeserializeObject<AzureServiceBusConnectionConfiguration.PandaAccessControlServiceBusConfiguration>(content));
        }

        /// <summary>
        /// A new request is built on every call, because the retry policy may call this more than
        /// once and a sent HttpRequestMessage cannot be sent again.
        /// </summary>
        private async Task<HttpResponseMessage> RequestServiceBusConfigurationAsync(string accessToken)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, _configuration.Endpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            return await _httpClient.SendAsync(request).ConfigureAwait(false);
        }
    }
}
