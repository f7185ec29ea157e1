/*
 * Serializable proxy protocol choice; HTTP and HTTPS carry fixed explicit values.
 */
using System;

namespace EventsFeederImporter.Sdk.Configuration
{
    [Serializable]
    public enum ProxyProtocol
    {
        HTTP = 100,
        HTTPS = 200
    }
}
