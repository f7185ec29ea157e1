namespace EventsFeederImporter.Sdk.Configuration
{
    /// <summary>
    /// A formatter entry in the delivery section. The manager edits the entry whose Type is "NoOp".
    /// </summary>
    public class FormatterConfiguration
    {
        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        public string Type { get; set; }
        
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; set; }
        
        /// <summary>
        /// Gets or sets the channels.
        /// </summary>
        /// <value>
        /// The channels.
        /// </value>
        public ChannelConfiguration[] Channels { get; set; }
    }
}
