/*
 * Where a syslog certificate is loaded from: a file or the certificate store.
 */
using System;

namespace EventsFeederImporter.Sdk.Delivery.Channels.Syslog
{
    [Serializable]
    public enum SyslogCertificateLoadSource
    {
        File,
        CertStore
    }
}
