/*
 * Typed base for per-output factories: each one decides from a type string whether it applies and
 * builds a channel from a name and JSON settings.
 */
using Newtonsoft.Json.Linq;

namespace EventsFeederImporter.Sdk.Delivery.Channels
{
    public abstract class ChannelFactory<TChannel> : IChannelFactory where TChannel : Channel
    {
        public abstract bool CanCreate(string type);

        public abstract Channel Create(string name, JToken metadata);
    }
}
