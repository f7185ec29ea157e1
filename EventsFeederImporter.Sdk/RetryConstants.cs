using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using Polly;
using Polly.Retry;

namespace EventsFeederImporter.Sdk
{
    public static class RetryConstants
    {
        /// <summary>
        /// Transient answers: the call is worth trying again.
        /// </summary>
        public static readonly HashSet<HttpStatusCode> HttpStatusCodesWorthRetryingForSecurityService = new HashSet<HttpStatusCode>
        {
            HttpStatusCode.RequestTimeout,
            (HttpStatusCode)429,
            HttpStatusCode.InternalServerError,
            HttpStatusCode.BadGateway,
            HttpStatusCode.ServiceUnavailable,
            HttpStatusCode.GatewayTimeout
        };

        /// <summary>
        /// The transient answers plus the 400 that carries authorization_pending while the user
        /// has not approved the device yet.
        /// </summary>
        public static readonly HashSet<HttpStatusCode> HttpStatusCodesWorthRetryingForDeviceGrant = new HashSet<HttpStatusCode>(HttpStatusCodesWorthRetryingForSecurityService)
        {
            HttpStatusCode.BadRequest
        };

        /// <summary>
        /// Retries transient failures with Constants.Retries' back-off, at most maxRetries times; a
        /// negative maxRetries means no upper limit.
        /// </summary>
        public static AsyncRetryPolicy<HttpResponseMessage> SecurityServiceRetryPolicy(int maxRetries)
        {
            var policy = Policy.Handle<HttpRequestException>()
                .OrResult<HttpResponseMessage>(r => HttpStatusCodesWorthRetryingForSecurityService.Contains(r.StatusCode));
            return maxRetries < 0
                ? policy.WaitAndRetryForeverAsync(Constants.Retries.ExponentialBackOff)
                : policy.WaitAndRetryAsync(maxRetries, Constants.Retries.ExponentialBackOff);
        }
    }
}
