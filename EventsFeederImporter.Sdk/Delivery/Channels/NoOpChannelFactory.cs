/*
 * Builds a NoOpChannel for the type "NoOp" in any letter case.
 */
using Newtonsoft.Json.Linq;

namespace EventsFeederImporter.Sdk.Delivery.Channels
{
    public class NoOpChannelFactory : ChannelFactory<NoOpChannel>
    {
        public override bool CanCreate(string type)
        {
            return "NoOp".Equals(type, System.StringComparison.InvariantCultureIgnoreCase);
        }

        public override Channel Create(string name, JToken metadata)
        {
            // The JSON settings are ignored because the channel has nothing to configure.
            return new NoOpChannel(name);
        }
    }
}
