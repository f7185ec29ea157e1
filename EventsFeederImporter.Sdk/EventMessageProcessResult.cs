/*
 * Holds the outcome of processing one event message. The constructor is private, so every instance
 * comes from one of the three factory methods. Success carries a null reason, while Retry and
 * DeadLetter each require a reason that is not blank.
 */
using System;

namespace EventsFeederImporter.Sdk
{
    public class EventMessageProcessResult
    {
        private EventMessageProcessResult(EventMessageResult result, string reason)
        {
            Result = result;
            Reason = reason;
        }

        // Accessors
        public EventMessageResult Result { get; }
        public string Reason { get; }
        // ~Accessors

        public static EventMessageProcessResult Success()
        {
            return new EventMessageProcessResult(EventMessageResult.Success, null);
        }

        public static EventMessageProcessResult Retry(string reason)
        {
            // A reason that is empty or only whitespace is rejected here as well as null, and each
            // case is reported as ArgumentNullException.
            if (string.IsNullOrWhiteSpace(reason))
                throw new ArgumentNullException(nameof(reason));

            return new EventMessageProcessResult(EventMessageResult.Retry, reason);
        }

        public static EventMessageProcessResult DeadLetter(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason))
                throw new ArgumentNullException(nameof(reason));

            return new EventMessageProcessResult(EventMessageResult.DeadLetter, reason);
        }
    }
}
