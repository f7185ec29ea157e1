/*
 * Holds fixed error-message texts.
 */
namespace EventsFeederImporter.Sdk
{
    public static class Resources
    {
        public const string ErrorRedeemingRefreshToken = "Error redeeming the refresh token at the Auth Service";
        public const string ErrorRequestingForDeviceAuthorization = "Error requesting authorization for this device at the Auth Service";
        public const string ErrorReceivingServiceBusMessages = "Error receiving messages from the Service Bus";
        /// <summary>
        /// This and the next message are composite format strings, and their {0} placeholder takes
        /// the channel or formatter type that has no factory.
        /// </summary>
        public const string NoChannelFactoryFound = "No channel factory found for the channel type [{0}]";
        public const string NoFormatterFactoryFound = "No formatter factory found for the formatter type [{0}]";
    }
}
