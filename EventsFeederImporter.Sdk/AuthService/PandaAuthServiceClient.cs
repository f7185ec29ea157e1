/*
 * Requests OAuth2 tokens from an authorization server over a shared HttpClient, using the
 * refresh-token, device-code and password grants. Each grant runs through a Polly retry policy
 * built once in the constructor. Each public method runs its private request builder through a
 * policy, logs and wraps transport failures and non-success statuses in
 * PandaEventsFeederException, and parses a successful body into TokensInfo or
 * DeviceUserCodeResponse. The device flow takes two calls in order: DeviceAuthorizationAsync
 * returns the device and user codes, then GetDeviceAccessTokenAsync polls the token endpoint with
 * that device code. Token-endpoint requests authenticate the client with a Basic header built from
 * the configured client id and secret.
 */
using EventsFeederImporter.Sdk.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Polly;
using Polly.Retry;
using Serilog;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using static System.JsonExtensions;

namespace EventsFeederImporter.Sdk.AuthService
{
    public class PandaAuthServiceClient : IAuthServiceClient
    {
        /// <summary>
        /// Grant type sent with the device code when polling the token endpoint, as the OAuth
        /// device authorization grant defines it.
        /// </summary>
        private const string DeviceCodeGrantType = "urn:ietf:params:oauth:grant-type:device_code";

        #region Vars
        private readonly HttpClient _httpClient;
        private readonly PandaAuthServiceConfiguration _configuration;

        /// <summary>
        /// Used by the refresh, device authorization and password requests; it retries up to
        /// MaxRetries times, so one call can send MaxRetries + 1 requests.
        /// </summary>
        private readonly AsyncRetryPolicy<HttpResponseMessage> _defaultRetryPolicy;

        /// <summary>
        /// Used only for device-token polling and has no retry limit, so only a response outside
        /// the retryable set, or an exception thrown from its retry handler, ends the loop.
        /// </summary>
        private readonly AsyncRetryPolicy<HttpResponseMessage> _deviceAuthorizationRetryPolicy;

        private readonly ILogger _log;
        #endregion
        public PandaAuthServiceClient(HttpClient httpClient, PandaAuthServiceConfiguration configuration)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));

            // Captures the global Serilog logger as it is at construction; replacing Log.Logger
            // later does not affect this instance.
            _log = Log.Logger;

            // Retries on transport exceptions or on a status in the security-service retry set;
            // when retries run out on a status, the last response is returned rather than thrown,
            // and the caller's non-success branch handles it.
            _defaultRetryPolicy = Policy.Handle<HttpRequestException>()
                .OrResult<HttpResponseMessage>(r => RetryConstants.HttpStatusCodesWorthRetryingForSecurityService.Contains(r.StatusCode))
                .WaitAndRetryAsync(_configuration.MaxRetries, Constants.Retries.ExponentialBackOff, OnApiCallRetry);

            // Waits a fixed delay between polls, and lets OnDeviceAuthorizationRetry inspect each
            // retryable response before that wait.
            _deviceAuthorizationRetryPolicy = Policy.Handle<HttpRequestException>()
                .OrResult<HttpResponseMessage>(r => RetryConstants.HttpStatusCodesWorthRetryingForDeviceGrant.Contains(r.StatusCode))
                .WaitAndRetryForeverAsync(SleepDurationForDeviceAuthorizationRetry, OnDeviceAuthorizationRetry);
        }

        public async Task<TokensInfo> RefreshTokenAsync(string refreshToken)
        {
            _log.PInfo($"[{GetType().Name}] Requesting Refresh tokens...");

            HttpResponseMessage response;
            try
            {
                // The lambda builds a fresh HttpRequestMessage on every attempt, which is needed
                // because HttpClient refuses to send the same request message twice.
                response = await _defaultRetryPolicy.ExecuteAsync(() => RequestSecurityTokenServiceForRefreshTokenAsync(refreshToken)).ConfigureAwait(false);
            }
            catch (HttpRequestException e)
            {
                // Reached only after the policy has given up on a transport error; the original
                // exception is kept as the inner exception.
                _log.PVerbose(e);
                throw new PandaEventsFeederException(Resources.ErrorRedeemingRefreshToken, e);
            }

            if (!response.IsSuccessStatusCode)
            {
                // A 407 from a proxy is reported with its reason phrase, without reading the body.
                if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                {
                    throw new PandaEventsFeederException(Resources.ErrorRedeemingRefreshToken + " (Error : " + response.ReasonPhrase + ")");
                }
                // The server's error body is logged but not put into the thrown exception, which
                // carries only the generic resource message.
                if (response.Content != null)
                {
                    var errorContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    _log.PError($"[{GetType().Name}] Can not redeem refresh token from Auth Server. Response code {response.StatusCode}. {errorContent}", null);
                }
                else
                {
                    _log.PError($"[{GetType().Name}] Can not redeem refresh token from Auth Server. Response code {response.StatusCode}", null);
                }
                _log.PVerbose(response);
                throw new PandaEventsFeederException(Resources.ErrorRedeemingRefreshToken);
            }

            var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // A body that is not a JSON object makes JObject.Parse throw, and that exception is
            // not wrapped.
            return TokensInfo.FromJObject(JObject.Parse(content));
        }

        public async Task<DeviceUserCodeResponse> DeviceAuthorizationAsync(string scopes)
        {
            _log.PInfo($"[{GetType().Name}] Requesting Device Authorization...");

            HttpResponseMessage response;
            try
            {
                // Same retry and error handling as RefreshTokenAsync, but against the device code
                // endpoint and without verbose logging of the transport error.
                response = await _defaultRetryPolicy.ExecuteAsync(() => RequestForDeviceAuthorizationAsync(scopes)).ConfigureAwait(false);
            }
            catch (HttpRequestException e)
            {
                throw new PandaEventsFeederException(Resources.ErrorRequestingForDeviceAuthorization, e);
            }

            if (!response.IsSuccessStatusCode)
            {
                if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                {
                    throw new PandaEventsFeederException(Resources.ErrorRequestingForDeviceAuthorization + " (Error : " + response.ReasonPhrase + ")");
                }
                if (response.Content != null)
                {
                    var errorContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    _log.PError($"[{GetType().Name}] Can not get authorization for this device from Auth Server. Response code {response.StatusCode}. {errorContent}", null);
                }
                else
                {
                    _log.PError($"[{GetType().Name}] Can not get authorization for this device from Auth Server. Response code {response.StatusCode}", null);
                }
                throw new PandaEventsFeederException(Resources.ErrorRequestingForDeviceAuthorization);
            }

            var content = await response.Content.ReadAsStringAsync();

            // DeviceCode from this result is the value GetDeviceAccessTokenAsync expects; Interval
            // and ExpiresIn are only carried through.
            return DeviceUserCodeResponse.Deserialize(content);
        }

        public async Task<TokensInfo> GetDeviceAccessTokenAsync(string deviceCode)
        {
            _log.PInfo($"[{GetType().Name}] Requesting Device access token...");

            HttpResponseMessage response;
            try
            {
                // Polls until the status leaves the device-grant retry set; a non-pending OAuth
                // error raised inside the retry handler surfaces here as
                // PandaEventsFeederException, which this catch does not intercept.
                response = await _deviceAuthorizationRetryPolicy.ExecuteAsync(() => RequestForDeviceAccessTokenAsync(deviceCode)).ConfigureAwait(false);
            }
            catch (HttpRequestException e)
            {
                throw new PandaEventsFeederException(Resources.ErrorRequestingForDeviceAuthorization, e);
            }

            // Reached when polling stopped on a status that is outside the retry set and is not a
            // success.
            if (!response.IsSuccessStatusCode)
            {
                if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                {
                    throw new PandaEventsFeederException(Resources.ErrorRequestingForDeviceAuthorization + " (Error : " + response.ReasonPhrase + ")");
                }
                if (response.Content != null)
                {
                    var errorContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    _log.PError($"[{GetType().Name}] Can not get an access token for this device from Auth Server. Response code {response.StatusCode}. {errorContent}", null);
                }
                else
                {
                    _log.PError($"[{GetType().Name}] Can not get an access token for this device from Auth Server. Response code {response.StatusCode}", null);
                }
                throw new PandaEventsFeederException(Resources.ErrorRequestingForDeviceAuthorization);
            }

            var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            return TokensInfo.FromJObject(JObject.Parse(content));
        }
        
        public async Task<TokensInfo> ExchangeUserCredentialForAccessTokenAsync(string userName, string userPassword, string scope)
        {
            _log.PInfo($"[{GetType().Name}] Requesting access token...");
            HttpResponseMessage response;
            try
            {
                // Sends the user name and password with the password grant; its failures reuse the
                // refresh-token resource message.
                response = await _defaultRetryPolicy.ExecuteAsync(() => RequestForExchangeUserCredentialForAccessTokenAsync(userName, userPassword, scope)).ConfigureAwait(false);
            }
            catch (HttpRequestException e)
            {
                var message = Resources.ErrorRedeemingRefreshToken;
                // When the transport failure wraps a WebException, its status and message are
                // appended so the cause survives into the thrown message.
                var innerException = e.InnerException as WebException;
                if (innerException != null)           
                    message = $"{Resources.ErrorRedeemingRefreshToken} (ErrorCode:{innerException.Status}, ErrorMessage:{innerException.Message})";

                throw new PandaEventsFeederException(message, e);
            }

            if (!response.IsSuccessStatusCode)
            {
                string errorMessage = "";
                // Unlike the other methods, the server's detail goes into the thrown message
                // itself: the reason phrase for a 407, otherwise the body, otherwise the status
                // code.
                if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                {
                    errorMessage = Resources.ErrorRedeemingRefreshToken + " (Error : " + response.ReasonPhrase + ")";

                    // For a 407 the response headers, which normally carry the Proxy-Authenticate
                    // challenge, are logged as indented JSON.
                    _log.PError($"[{GetType().Name}] Can not get an access token from Auth Server. Response code {response.StatusCode}. {response.Headers.Jsonize(Formatting.Indented)}", null);
                }
                else if (response.Content != null)
                {
                    var errorContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    errorMessage = Resources.ErrorRedeemingRefreshToken + $" ({errorContent})";

                    _log.PError($"[{GetType().Name}] Can not get an access token from Auth Server. Response code {response.StatusCode}. {errorContent}", null);
                }
                else
                {
                    errorMessage = $"{Resources.ErrorRedeemingRefreshToken} (ErrorCode:{response.StatusCode})";
                    _log.PError($"[{GetType().Name}] Can not get an access token from Auth Server. Response code {response.StatusCode}", null);
                }

                throw new PandaEventsFeederException(errorMessage);
            }

            var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            return TokensInfo.FromJObject(JObject.Parse(content));         
        }

        #region Privates
        private async Task<HttpResponseMessage> RequestSecurityTokenServiceForRefreshTokenAsync(string refreshToken)
        {
            _log.PInfo("Refresh token requested");
            // Refresh-token grant, posted as a URL-encoded form to the token endpoint.
            var request = new HttpRequestMessage(HttpMethod.Post, _configuration.TokenEndpoint)
            {
                Content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("grant_type", "refresh_token"),
                    new KeyValuePair<string, string>("refresh_token", refreshToken)
                })
            };
            // Client authentication is Base64 of the UTF-8 string clientId:clientSecret in a Basic
            // header; for example id a and secret b are sent as Basic YTpi.
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(_configuration.ClientId + ":" + _configuration.ClientSecret)));
            
            try
            {
                return await _httpClient.SendAsync(request).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // Logs each failed send at verbose level before rethrowing, so every attempt the
                // retry policy sees is recorded.
                _log.PVerbose(e);
                throw e;
            }
        }
        private async Task<HttpResponseMessage> RequestForDeviceAuthorizationAsync(string scopes)
        {
            // Device authorization identifies the client only by client_id in the body; no Basic
            // header is attached here.
            var requestBody = new Dictionary<string, string>()
            {
                {"client_id", _configuration.ClientId }
            };
            // Adds scope only when scopes is not null; an empty string is still sent as an empty
            // scope.
            AddRequestedScope(scopes, requestBody);

            var request = new HttpRequestMessage(HttpMethod.Post, _configuration.DeviceCodeEndpoint)
            {
                Content = new FormUrlEncodedContent(requestBody)
            };

            return await _httpClient.SendAsync(request).ConfigureAwait(false);
        }
        private async Task<HttpResponseMessage> RequestForDeviceAccessTokenAsync(string deviceCode)
        {
            // Sent repeatedly with the same device code until the server issues tokens or returns
            // a status outside the retry set.
            var requestBody = new Dictionary<string, string>()
            {
                {"grant_type", DeviceCodeGrantType },
                {"device_code", deviceCode }
            };

            var request = new HttpRequestMessage(HttpMethod.Post, _configuration.TokenEndpoint)
            {
                Content = new FormUrlEncodedContent(requestBody)
            };
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(_configuration.ClientId + ":" + _configuration.ClientSecret)));

            return await _httpClient.SendAsync(request).ConfigureAwait(false);
        }
        private async Task<HttpResponseMessage> RequestForExchangeUserCredentialForAccessTokenAsync(string userName, string userPassword, string scope)
        {
            // Unlike the device authorization request, scope is sent even when it is null.
            var requestBody = new Dictionary<string, string>()
            {
                {"grant_type", "password" },
                {"scope", scope},
                {"username", userName },
                {"password", userPassword }
            };

            var request = new HttpRequestMessage(HttpMethod.Post, _configuration.TokenEndpoint)
            {
                Content = new FormUrlEncodedContent(requestBody)
            };
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(_configuration.ClientId + ":" + _configuration.ClientSecret)));
            return await _httpClient.SendAsync(request).ConfigureAwait(false);
        }

        private void OnApiCallRetry(DelegateResult<HttpResponseMessage> response, TimeSpan timeSpan, int retryCount, Context context)
        {
            // For transport failures the inner exception's message is preferred over the outer
            // one; for retryable statuses the status code and reason phrase are shown.
            var msg = response.Exception != null
                    ? $"Exception: {response.Exception.InnerException?.Message ?? response.Exception.Message}"
                    : $"Response: {response.Result?.StatusCode} {response.Result?.ReasonPhrase}";

            // When the attempt threw, Result is null and the URI part of the message comes out
            // empty.
            _log.PInfo($"[{GetType().Name} Call to {response.Result?.RequestMessage?.RequestUri} failed. Retry ({retryCount}). {msg}]");
        }

        private void OnDeviceAuthorizationRetry(DelegateResult<HttpResponseMessage> response, TimeSpan timeSpan, Context context)
        {
            OAuthErrorMessage oAuthErrorMessage = null;
            try
            {
                // The body is read by blocking on the task because this retry handler is
                // synchronous.
                var responseMessage = response.Result?.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                oAuthErrorMessage = OAuthErrorMessage.Deserialize(responseMessage);

                // authorization_pending means the user has not approved yet, so polling continues.
                // Any other code, including a JSON body with no error field, is thrown out of the
                // handler, and Polly passes that exception to ExecuteAsync's caller.
                if (oAuthErrorMessage != null && oAuthErrorMessage.Code != "authorization_pending")
                {
                    throw new PandaEventsFeederException($"{Resources.ErrorRequestingForDeviceAuthorization} ({oAuthErrorMessage.Code})");
                }
            }
            catch (PandaEventsFeederException)
            {
                // Rethrown so the abort reaches GetDeviceAccessTokenAsync. Every other failure is
                // swallowed and polling goes on, such as a null result after a transport exception
                // or a body that is not JSON.
                throw;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Ten seconds whatever the retry count.
        /// </summary>
        private TimeSpan SleepDurationForDeviceAuthorizationRetry(int retryCount, Context context)
        {
            //DELAY AMONG REQUEST FOR RETRIES
            return TimeSpan.FromSeconds(10);
        }

        private static string AddRequestedScope(string scopes, IDictionary<string, string> bodyParameters)
        {
            // Returns the scope it added, or null when nothing was added.
            if (scopes == null)
            {
                return null;
            }
            bodyParameters.Add("scope", scopes);

            return scopes;
        }
        #endregion
    }
}
