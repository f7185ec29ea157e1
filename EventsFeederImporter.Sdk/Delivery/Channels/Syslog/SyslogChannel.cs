/*
 * Sends batches of events to a syslog server over TCP, optionally with TLS 1.2 and a client
 * certificate, or over UDP. Each delivery builds a fresh Syslog.Client from the configuration,
 * wraps every non-blank event in an RFC 3164 or RFC 5424 message, sends the messages in order and
 * then disposes the client. When fail-protected sending is on, deliveries from all syslog channels
 * in the process run one at a time under a static lock. The first send error stops the batch and
 * surfaces through the base Channel as an error result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using EventsFeederImporter.Sdk.Delivery.Certs;


namespace EventsFeederImporter.Sdk.Delivery.Channels.Syslog
{
    public class SyslogChannel : Channel
    {

        private readonly Serilog.ILogger _log = Serilog.Log.Logger;

        /// <summary>
        /// Static, so it serialises deliveries across every SyslogChannel instance and not just
        /// within one channel.
        /// </summary>
        private static object lObjLock = new object();
        public SyslogChannel(string name, SyslogChannelConfiguration configuration)
            : base(name)
        {
            Configuration = configuration;
        }

        public SyslogChannelConfiguration Configuration { get; }

        public override void TraceConfiguration()
        {
            _log.PInfo($"Channel: [{Name}] of type [{GetType().Name}]");
            _log.PInfo($"  Protocol: {Configuration.TransportProtocol.ToString()}");
            _log.PInfo($"  Host: {Configuration.Host}");
            _log.PInfo($"  Port: {Configuration.Port}");
            _log.PInfo($"  Format: {Configuration.MessageFormat.ToString()}");
            _log.PInfo($"  Delimiter: {Configuration.MessageDelimiter.ToString().ToUpper()}");
            _log.PInfo($"  SecureProtocol: {String.Join(", ", Configuration.SecureProtocols.Select(p=> p.ToString()))}");
        }

        /// <summary>
        /// Builds and initialises a client per call; the transport is picked first, because TLS and
        /// certificate settings apply only to the TCP sender.
        /// </summary>
        private global::Syslog.Client GetClient()
        {
            _log.PVerbose(Configuration);

            global::Syslog.Client sender;
            
            if (Configuration.TransportProtocol == MessageTransportProtocol.Tcp)
            {
                sender = global::Syslog.Client.WithTcpSender(Configuration.Host, Configuration.Port);

                // TLS 1.2 is switched on only when it appears in SecureProtocols; any other entry
                // leaves the TCP connection in plain text.
                if (Configuration.SecureProtocols.Any(p => p == SecurityProtocols.Tls12))
                {
                    sender.WithTLS12();

                    // No client certificate is loaded when CertLoadSource is null. CertStore looks
                    // the certificate up by thumbprint, and every other value loads it from
                    // ClientCertificateLocation with the decoded password.
                    if (Configuration.CertLoadSource!=null)
                    {
                        X509Certificate2Collection clientCertificates;
                        if (Configuration.CertLoadSource == SyslogCertificateLoadSource.CertStore)
                        {
                            clientCertificates = ClientCertificateLocator.GetLocator().Get509Certificate2Collection(Configuration.ClientCertificateThumbprint);
                        }
                        else
                        {
                            clientCertificates = ClientCertificateLocator.GetLocator().Get509Certificate2Collection(Configuration.ClientCertificateLocation, Configuration.ClientCertificatePassword);
                        }
                        sender.WithClientCertificateAuthentication(clientCertificates);
                    }
                }
            }
            else if (Configuration.TransportProtocol == MessageTransportProtocol.Udp)
            {

                sender = global::Syslog.Client.WithUdpSender(Configuration.Host, Configuration.Port);
            }
            else
            {
                // Any transport value other than Tcp or Udp makes the delivery fail, and the base
                // class reports it as an error result.
                throw new Exception($"Configuration.TransportProtocol missconfigured {Configuration.TransportProtocol}");

            }

            sender.withMaxBufferSize(Configuration.MaxBufferSize);
            // The serializer calls return the client, so the result is reassigned here, while the
            // other builder calls are used only for their effect.
            sender = Configuration.MessageFormat == MessageFormats.Rfc3164 ? sender.WithRFC3164Serializer() : sender.WithRFC5424Serializer();

            sender.WithTrailer(Configuration.MessageDelimiter.asByteArray());

            // FailProtectedSending is a bool?, and null == false is false, so an unset value takes
            // the else branch and uses the iteration settings, the same as true.
            if (  Configuration.FailProtectedSending==false )
            {
                sender.WithNoFailSafeIterationsControl();   
            }
            else
            {
                sender.WithIterationConfig(Configuration.IterationMs, Configuration.IterationCount); 
            }
     
            // Has to come after all the With calls so the client starts with the complete
            // configuration.
            sender.Initialize();

            _log.PVerbose("END");
            return sender;
        }

        protected override void DeliverEventsCore(IReadOnlyCollection<string> events)
        {
            _log.PInfo(this.GetType().Name);
            

            _log.PVerbose($"{events.Count} Events to be sent to {Configuration.Host}:{Configuration.Port}");

            // Same null rule as in GetClient: only an explicit false skips the lock, and an unset
            // or true value serialises the delivery.
            if (Configuration.FailProtectedSending == false)
            {
                _DeliverEventsCore(events);
            }
            else
            {

                lock (lObjLock)
                {
                    _DeliverEventsCore(events);
                }   

            }

           
            _log.PInfo("END");
        }

        private void _DeliverEventsCore(IReadOnlyCollection<string> events)
        {

            // The client is created and disposed once per batch, so a connection never outlives a
            // delivery.
            using (var syslog = GetClient())
            {

                
                // Counts positions in the batch and goes up for blank events too. In a batch of
                // "a", "", "b", the two sent messages get ids 0 and 2.
                int messageId = 0;


                // ToList takes a snapshot, so the loop walks a fixed copy of the collection.
                foreach (var evt in events.ToList())
                {
                    try
                    {
                        // Null, empty or whitespace-only events are skipped without sending
                        // anything.
                        if (!string.IsNullOrWhiteSpace(evt))
                        {
                            global::Syslog.Message msg;

                         
                            if (Configuration.MessageFormat == MessageFormats.Rfc3164)
                            {
                                // For RFC 3164 the raw event text becomes the message. For RFC
                                // 5424 the header is filled in here: current local time, facility
                                // LocalUse0, severity Informational, the machine name, the app
                                // domain name, process id "0", the batch position as message id,
                                // and no structured data.
                                msg = new global::Syslog.Message(evt);
                            }
                            else
                            {
                                msg = new global::Syslog.Message(

                                    DateTimeOffset.Now,
                                    global::Syslog.Facility.LocalUse0,
                                    global::Syslog.Severity.Informational,
                                    Environment.MachineName,
                                    AppDomain.CurrentDomain.FriendlyName,
                                    "0",
                                    messageId.ToString(),
                                    evt,
                                    new global::Syslog.StructuredDataElement[] { });
                            }



                            syslog.Send(msg);
                        }
                        messageId++;
                    }
                    catch (Exception ex)
                    {
                        _log.PError(ex.GetMesages(), ex);
                        // Rethrowing ends the loop, so any events after the failing one in this
                        // batch are not sent, and the base Channel returns the error result.
                        throw new Exception("[" + this.GetType().Name + "] Error delivering message: " + ex.Message);
                    }
                }
            }
        }
    }
}
