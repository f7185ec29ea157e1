/*
 * Defines an exception that feed-import code can throw and catch separately, with an optional
 * message and inner cause.
 */
namespace EventsFeederImporter.Sdk
{
    using System;
    using System.Runtime.Serialization;

    public class PandaEventsFeederException : Exception
    {
        public PandaEventsFeederException()
        {
        }

        public PandaEventsFeederException(string message)
            : base(message)
        {
        }

        public PandaEventsFeederException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Serialization calls this to rebuild the exception; the base restores message and cause.
        /// </summary>
        protected PandaEventsFeederException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
