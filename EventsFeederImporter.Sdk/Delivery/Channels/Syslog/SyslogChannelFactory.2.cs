using System;
using Newtonsoft.Json.Linq;
using Serilog;

namespace EventsFeederImporter.Sdk.Delivery.Channels.Syslog {
    /// <summary>
    /// Creates <see cref="SyslogChannel"/> instances
    /// </summary>
    public class SyslogChannelFactory:ChannelFactory<SyslogChannel> {
        /// <summary>
        /// Indicates whether the current <see cref="ChannelFactory"/> can create instances
        /// of a specific channel type.
        /// </summary>
        public override bool CanCreate(string type) {
            return "syslog".Equals(type,System.StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Creates a new <see cref="SyslogChannel"/> using a specific name and metadata.
        /// </summary>
        public override Channel Create(string name,JToken metadata) {            
            var syslogConfiguration=ParseConfiguration(metadata);
            return new SyslogChannel(name,syslogConfiguration);
        }

        private SyslogChannelConfiguration ParseConfiguration(JToken metadata) {
            try {
                Log.Logger.PVerbose();
                // A null or missing metadata token makes ToObject or the Host check throw, and the
                // catch rethrows it.
                var config=metadata.ToObject<SyslogChannelConfiguration>();
                if (string.IsNullOrEmpty(config.Host))
                    throw new InvalidOperationException("[Host] is required, you must set the address of server endpoint.");
                // Port 0 counts as unset, because an int that is missing from the JSON
                // deserializes to 0.
                if (config.Port==0)
                    throw new InvalidOperationException("[Port] is required, you must set the port where the server is listening to.");
                Log.Logger.PVerbose(new { config});
                return config;
            } catch(Exception ex) {
                Log.Logger.PError(ex.GetMesages(),ex);
                // Rethrowing with "throw ex" resets the stack trace to this method.
                throw ex;
            }           
        }
    }
}
