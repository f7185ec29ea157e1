/*
 * Holds retry and circuit breaker constants shared across the SDK.
 */
using System;

namespace EventsFeederImporter.Sdk
{
    public static class Constants
    {
        /// <summary>
        /// Backoff doubles each attempt, e.g. attempt 3 waits 8 seconds and attempt 10 about 17
        /// minutes.
        /// </summary>
        public static class Retries
        {
            public const int DefaultMaxRetries = -1;

            // 2^attempt seconds.
            public static TimeSpan ExponentialBackOff(int retryAttempt) => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt));
        }

        /// <summary>
        /// Five consecutive exceptions open the breaker for 600 seconds.
        /// </summary>
        public static class CircuitBreaker
        {
            public const int BreakAfterConsecutiveExceptions = 5;
            public const int DurationOfBreakInSeconds = 60 * 10; // 10 minutes.
        }
    }
}
