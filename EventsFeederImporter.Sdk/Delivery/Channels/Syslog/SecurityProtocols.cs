/*
 * Serializable syslog transport security: none or TLS 1.2, with explicit values.
 */
using System;

namespace EventsFeederImporter.Sdk.Delivery.Channels.Syslog
{
    [Serializable]
    public enum SecurityProtocols
    {
        None = 0,
        Tls12 = 2
    }
}
