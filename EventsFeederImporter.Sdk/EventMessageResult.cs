namespace EventsFeederImporter.Sdk
{
    /// <summary>
    /// Represents subsequent actions to do with a message after processing it (e.g. a Service Bus message).
    /// </summary>
    public enum EventMessageResult
    {
        /// <summary>
        /// Message should be discarded as it was successfully processed.
        /// </summary>
        Success,

        /// <summary>
        /// A temporary problem was encountered whilst processing and the message should be retried.
        /// </summary>
        Retry,

        /// <summary>
        /// Message could not be parsed and should not be retried.
        /// </summary>
        DeadLetter
    }
}
