using Newtonsoft.Json.Linq;

namespace EventsFeederImporter.Sdk.Delivery.Channels{
    /// <summary>
    /// Abstracts a channel factory that instatiates a <see cref="Channel"/> using 
    /// specific metadata.
    /// </summary>
    public abstract class ChannelFactory<TChannel>:IChannelFactory
        where TChannel:Channel {
        /// <summary>
        /// Indicates whether the current <see cref="ChannelFactory"/> can create instances
        /// of a specific channel type.
        /// </summary>
        /// <param name="type">Type of the channel</param>
        public abstract bool CanCreate(string type);

        /// <summary>
        /// Creates a new <see cref="Channel"/> using a specific name and metadata.
        /// </summary>
        /// <param name="name">Channel name</param>
        /// <param name="metadata">Channel metadata</param>
        public abstract Channel Create(string name,JToken metadata);
    }
}
