/*
 * Builds a SyslogChannel for the type "syslog" in any letter case. It deserialises the JSON
 * settings into SyslogChannelConfiguration and fails when Host is empty or Port is zero. Every
 * parse or validation failure is logged and then thrown on to ChannelsFactory.
 */
using Newtonsoft.Json.Linq;
using System;

namespace EventsFeederImporter.Sdk.Delivery.Channels.Syslog
{
    public class SyslogChannelFactory : ChannelFactory<SyslogChannel>
    {
        public override bool CanCreate(string type)
        {
            return "syslog".Equals(type, StringComparison.InvariantCultureIgnoreCase);
        }

        public override Channel Create(string name, JToken metadata)
        {
            var configuration = ParseConfiguration(metadata);
            return new SyslogChannel(name, configuration);
        }

        private SyslogChannelConfiguration ParseConfiguration(JToken metadata)
        {
            try
            {
                Serilog.Log.Logger.PVerbose();
                // Properties missing from the JSON keep their defaults, for example 0 for Port,
                // and these checks rely on that.
                var result = metadata.ToObject<SyslogChannelConfiguration>();
                if (string.IsNullOrEmpty(result.Host))
                {
                    throw new InvalidOperationException(
                        "[Host] is required, you must set the address of server endpoint.");
                }
                // Zero is the int default, so a JSON object without a Port is rejected here.
                if (result.Port == 0)
                {
                    throw new InvalidOperationException(
                        "[Port] is required, you must set the port where the server is listening to.");
                }
                Serilog.Log.Logger.PVerbose(new { config = result });
                return result;
            }
            catch (Exception ex)
            {
                // Logged here because the caller gets the exception without any record of which
                // settings failed.
                Serilog.Log.Logger.PError(ex.GetMesages(), ex);
                throw ex;
            }
        }
    }
}
