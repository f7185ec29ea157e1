/*
 * A formatter that passes events to its channels exactly as received, keeping order and count;
 * circuit breaking and delivery come from the base class.
 */
using System;
using System.Collections.Generic;
using EventsFeederImporter.Sdk.Delivery.Channels;
using Serilog;

namespace EventsFeederImporter.Sdk.Delivery.Formatters
{
    public class NoOpFormatter : Formatter
    {
        #region Fields
        private readonly ILogger _log = Log.Logger;
        #endregion
        
        public NoOpFormatter(string name, IReadOnlyCollection<Channel> channels)
            : base(name, channels)
        {
        }


        #region Implementation of IFormatter

        /// <summary>
        /// Logs this formatter's name and type, then lets each channel log its own settings, so the
        /// output lists the formatter above its channels.
        /// </summary>
        public override void TraceConfiguration()
        {
            _log.PInfo($"  Formatter: [{Name}] of type [{GetType().Name}]");
            foreach (var channel in Channels)
            {
                channel.TraceConfiguration();
            }
        }

        #endregion

        #region Overrides of Formatter
        protected override IReadOnlyCollection<string> FormatEvents(IReadOnlyCollection<string> events)
        {
            _log.PInfo($"  [{Name}]-[{GetType().Name}] Start formatting events...");
            return events;
        }
        #endregion
    }
}
