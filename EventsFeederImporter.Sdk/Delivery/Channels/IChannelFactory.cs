/*
 * Checks that a type name is supported, then builds a named Channel from JSON metadata.
 */
using EventsFeederImporter.Sdk.Configuration;
using Newtonsoft.Json.Linq;

namespace EventsFeederImporter.Sdk.Delivery.Channels
{
    public interface IChannelFactory
    {
        bool CanCreate(string type);

        Channel Create(string name, JToken metadata);
    }
}
