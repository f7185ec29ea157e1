/*
 * Serializable syslog transport choice: UDP as 0 or TCP as 1.
 */
using System;

namespace EventsFeederImporter.Sdk.Delivery.Channels.Syslog
{
    [Serializable]
    public enum MessageTransportProtocol
    {
        Udp = 0,
        Tcp = 1
    }
}
