/*
 * Obtains a WESS access token by POSTing a form-encoded grant_type, taken from configuration, to
 * token_endpoint with the authorization header the configured credentials produce. The POST runs
 * under the retry policy built from MaxRetries. A non-success status is logged with its body and
 * thrown as PandaEventsFeederException. A success body is deserialized into WESSTokenInfo, which
 * keeps only access_token.
 */
using EventsFeederImporter.Sdk.Configuration.WESS;
using Newtonsoft.Json;
using Polly.Retry;
using Serilog;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace EventsFeederImporter.Sdk.AuthService.WESS
{
    public class WESSAuthServiceClient : IWESSAuthServiceClient
    {
        #region Vars
        private readonly HttpClient _httpClient;
        private readonly WESSPandaAuthServiceConfiguration _configuration;
        private readonly AsyncRetryPolicy<HttpResponseMessage> _defaultRetryPolicy;
        private readonly ILogger _log = Log.Logger;
        #endregion

        public WESSAuthServiceClient(HttpClient httpClient, WESSPandaAuthServiceConfiguration configuration)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _defaultRetryPolicy = RetryConstants.SecurityServiceRetryPolicy(_configuration.MaxRetries);
        }

        public async Task<WESSTokenInfo> getWESSToken()
        {
            _log.PInfo($"[{GetType().Name}] Requesting WESS token...");

            var response = await _defaultRetryPolicy.ExecuteAsync(() =>
            {
                // The request and its form content are rebuilt on each attempt, since the retry
                // policy may run this delegate several times and a sent request cannot be resent.
                var request = new HttpRequestMessage(HttpMethod.Post, _configuration.token_endpoint)
                {
                    Content = new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("grant_type", _configuration.grant_type) })
                };
                request.Headers.Authorization = _configuration.credentials.GetAuthenticationHeader();
                return _httpClient.SendAsync(request);
            }).ConfigureAwait(false);

            // Read before the status check so the error log can show the body.
            var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _log.PError($"[{GetType().Name}] Can not get a token from the WESS Auth Service. Response code {response.StatusCode}. {content}", null);
                throw new PandaEventsFeederException($"Error requesting a token at the WESS Auth Service (Error : {response.StatusCode})");
            }

            return JsonConvert.DeserializeObject<WESSTokenInfo>(content);
        }
    }
}
