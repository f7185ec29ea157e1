/*
 * Sends event lines to a syslog server, building a fresh client from SyslogChannelConfiguration
 * for every delivered batch. GetClient picks TCP, optionally with TLS 1.2 and a client
 * certificate, or UDP. It also sets the buffer size, the serializer, the frame trailer and the
 * retry behaviour before calling Initialize. When fail-protected sending is not explicitly
 * disabled, batches from all SyslogChannel instances go through one static lock, one batch at a
 * time. Any exception escapes to the base Channel, which turns it into an Error result that counts
 * toward the circuit breaker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Syslog;
using Serilog;
using EventsFeederImporter.Sdk.Delivery.Certs;

namespace EventsFeederImporter.Sdk.Delivery.Channels.Syslog {
    /// <summary>
    /// Channel that sends messages to syslog service
    /// </summary>
    public class SyslogChannel:Channel {
        /// <summary>
        /// Static, so it serializes sends across every SyslogChannel instance.
        /// </summary>
        private static object lObjLock=new object();
        private readonly ILogger _log=Serilog.Log.Logger;
        /// <summary>
        /// Initializes a new instance of the Syslog using a specific name.
        /// </summary>
        public SyslogChannel(string name,SyslogChannelConfiguration configuration):base(name) {
            Configuration=configuration;
        }
        
        /// <summary>
        /// Gets the syslog channel configuration.
        /// </summary>
        public SyslogChannelConfiguration Configuration { get; }

        /// <summary>
        /// Writes the channel configuration.
        /// </summary>
        public override void TraceConfiguration() {
            // Logs the connection settings, but not the certificate thumbprint, location or
            // password.
            _log.PInfo($"Channel: [{Name}] of type [{GetType().Name}]");
            _log.PInfo($"  Protocol: {Configuration.TransportProtocol.ToString()}");
            _log.PInfo($"  Host: {Configuration.Host}");
            _log.PInfo($"  Port: {Configuration.Port}");
            _log.PInfo($"  Format: {Configuration.MessageFormat.ToString()}");
            _log.PInfo($"  Delimiter: {Configuration.MessageDelimiter.ToString().ToUpper()}");
            _log.PInfo($"  SecureProtocol: {string.Join(", ",Configuration.SecureProtocols.Select(p=>p.ToString()))}");
        }
        
        #region "Core"
        /// <summary>
        /// Returns the syslog client basced on the configuration
        /// </summary>
        /// <returns>Syslog client
        /// </returns>
        private Client GetClient() {
            _log.PVerbose(Configuration);

            Client syslog;
            // Only the TCP branch can add TLS and client certificates; the UDP branch configures
            // neither.
            if (Configuration.TransportProtocol==MessageTransportProtocol.Tcp) { 
                // TCP
                syslog=global::Syslog.Client.WithTcpSender(Configuration.Host,Configuration.Port);
                // TLS is enabled only when Tls12 appears in SecureProtocols.
                if (Configuration.SecureProtocols.Any(p=>p==SecurityProtocols.Tls12)) {
                    syslog.WithTLS12();
                    // A null CertLoadSource means TLS runs without client certificate
                    // authentication.
                    if (Configuration.CertLoadSource != null) {
                        System.Security.Cryptography.X509Certificates.X509Certificate2Collection certificates;
                        if (Configuration.CertLoadSource.Value==SyslogCertificateLoadSource.CertStore) {
                            // In certificate store mode, the certificate is found by its
                            // thumbprint.
                            certificates=ClientCertificateLocator.GetLocator().Get509Certificate2Collection(Configuration.ClientCertificateThumbprint);
                        } else {
                            // Any other source loads the certificate from a path; the password
                            // comes from the getter that decodes SecuredClientCertificatePassword
                            // from Base64.
                            certificates=ClientCertificateLocator.GetLocator().Get509Certificate2Collection(Configuration.ClientCertificateLocation,Configuration.ClientCertificatePassword);
                        }       
                        syslog.WithClientCertificateAuthentication(certificates);
                    }  
                }
            } else if (Configuration.TransportProtocol==MessageTransportProtocol.Udp) {
                // UDP
                syslog=global::Syslog.Client.WithUdpSender(Configuration.Host,Configuration.Port);
            } else {
                // Thrown during delivery, so a bad protocol setting reaches the base class as a
                // failed delivery.
                throw new Exception($"Configuration.TransportProtocol missconfigured {Configuration.TransportProtocol}");
            }

            syslog.withMaxBufferSize(Configuration.MaxBufferSize);

            // Any format other than Rfc3164 gets the RFC 5424 serializer.
            syslog=Configuration.MessageFormat==MessageFormats.Rfc3164
                ?syslog.WithRFC3164Serializer()
                :syslog.WithRFC5424Serializer();

            // enable the Frame Delimiter
            syslog.WithTrailer(Configuration.MessageDelimiter.asByteArray());           
            // FailProtectedSending is nullable, so only an explicit false skips the retry
            // settings; null or true uses IterationMs and IterationCount.
            if (Configuration.FailProtectedSending==false) {
                syslog.WithNoFailSafeIterationsControl();
            } else {
                syslog.WithIterationConfig(Configuration.IterationMs,Configuration.IterationCount);
            }
            // Called after all the builder calls so the client starts with the full configuration.
            syslog.Initialize();
            _log.PVerbose("END");
            return syslog;
        }

        /// <summary>
        /// Delivers events to the channel core.
        /// </summary>
        protected override void DeliverEventsCore(IReadOnlyCollection<string> events) {
            _log.PInfo($"{GetType().Name}");
            _log.PVerbose($"{events.Count} Events to be sent to {Configuration.Host}:{Configuration.Port}");
            // As in GetClient, null counts as protected, so only an explicit false skips the
            // shared lock.
            if (Configuration.FailProtectedSending == false) {
                _DeliverEventsCore(events);
            } else {
                lock (lObjLock) {
                    _DeliverEventsCore(events);
                }
            }
            _log.PInfo("END");
        }      

        /// <summary>
        /// Delivers events to the channel core.
        /// </summary>
        private void _DeliverEventsCore(IReadOnlyCollection<string> events) {
            // The client is created and disposed for every batch, so no connection lasts between
            // deliveries.
            using(var client=GetClient()) {
                var count=0;
                // Send and arrary of messages by ForEach
                foreach(var line in events.ToList()) {
                    try {
                        // Send only not empty messages
                        if (!string.IsNullOrWhiteSpace(line)) {
                            Message message;
                            if (Configuration.MessageFormat==MessageFormats.Rfc3164) {
                                // For RFC 3164, only the line text is set and every other field is
                                // null.
                                message=new Message(line,null,null,null,null,null);
                            } else {
                                // RFC 5424 messages carry the current time, LocalUse0,
                                // Informational, the machine and app domain names, and count,
                                // which is the line's position in the batch: "b" in ["a"," ","b"]
                                // goes out with 2.
                                message=new Message(DateTimeOffset.Now,Facility.LocalUse0,Severity.Informational,Environment.MachineName,AppDomain.CurrentDomain.FriendlyName,"0",count.ToString(),line);
                            } 
                            client.Send(message);
                        }
                        count++;
                    } catch(Exception ex) {
                        _log.PError(ex.GetMesages(),ex);
                        // The first failing line stops the batch; lines sent before it are not
                        // rolled back, and the new exception keeps only the original message.
                        throw new Exception("["+GetType().Name+"] Error delivering message: "+ex.Message);
                    }
                }
            }
}
        #endregion
    }
}
