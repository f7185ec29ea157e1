namespace EventsFeederImporter.Sdk.Delivery.Channels.Syslog {
    public static class DelimiterExtension {
        /// <summary>
        /// Convierte un tipo como System.Net.Sockets.ProtocolType en un array de Bytes equivalente 
        /// para que Syslog pueda interpretarlo
        /// </summary>
        /// <param name="pEnum">El elemento referente al metódo de extensión</param>
        /// <returns>Un array de byte</returns>
        public static byte[] asByteArray(this MessageDelimiters pEnum) {
            // CR is 13 and LF is 10; any unlisted delimiter value falls back to a single CR, the
            // same as Cr.
            switch(pEnum) {
                case MessageDelimiters.Cr: return new byte[] { 13 };
                case MessageDelimiters.Lf: return new byte[] { 10 };
                case MessageDelimiters.CrLf: return new byte[] { 13, 10 };
                case MessageDelimiters.Null: return new byte[] { 0 };
                default: return new byte[] { 13 };
            }
        }
    }
}
