using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using EventsFeederImporter.Sdk.Configuration;
using EventsFeederImporter.Sdk.Delivery.Channels;
using EventsFeederImporter.Sdk.Delivery.Channels.Syslog;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EventsFeederImporter.Tests
{
    public class ChannelTests
    {
        static Channel SyslogChannel(SyslogChannelConfiguration configuration) =>
            ChannelsFactory.Create(new[] { new ChannelConfiguration { Type = "Syslog", Name = "Syslog" + configuration.Port, Configuration = JObject.FromObject(configuration) } }).Single();

        static SyslogChannelConfiguration Syslog(MessageTransportProtocol transport, int port, MessageFormats format, MessageDelimiters delimiter) =>
            new SyslogChannelConfiguration("127.0.0.1", port)
            {
                TransportProtocol = transport,
                MessageFormat = format,
                MessageDelimiter = delimiter,
                SecureProtocols = new[] { SecurityProtocols.None },
                MaxBufferSize = 2048,
                IterationMs = 10,
                IterationCount = 10
            };

        [Fact]
        public async Task Syslog_sends_each_event_over_udp_in_rfc5424_with_its_trailer()
        {
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
                var result = SyslogChannel(Syslog(MessageTransportProtocol.Udp, port, MessageFormats.Rfc5424, MessageDelimiters.Lf)).DeliverEvents(new[] { "first", " ", "second" });

                Assert.True(result.IsSuccess);
                var first = Encoding.UTF8.GetString((await udp.ReceiveAsync()).Buffer);
                var second = Encoding.UTF8.GetString((await udp.ReceiveAsync()).Buffer);
                Assert.Matches(@"^<134>1 \d{4}-\d\d-\d\dT\S+ \S+ \S+ 0 0 - first\n$", first);
                Assert.Matches(@" 0 2 - second\n$", second);
            }
        }

        [Fact]
        public async Task Syslog_sends_over_tcp_in_rfc3164_and_fails_when_nobody_listens()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var accepted = listener.AcceptTcpClientAsync();

            var result = SyslogChannel(Syslog(MessageTransportProtocol.Tcp, port, MessageFormats.Rfc3164, MessageDelimiters.CrLf)).DeliverEvents(new[] { "one", "two" });

            Assert.True(result.IsSuccess);
            using (var client = await accepted)
            {
                var text = new StreamReader(client.GetStream()).ReadToEnd();
                Assert.Matches(@"^<134>\w{3} [ \d]\d \d\d:\d\d:\d\d \S+ one\r\n<134>.* two\r\n$", text);
            }
            listener.Stop();

            var refused = SyslogChannel(Syslog(MessageTransportProtocol.Tcp, port, MessageFormats.Rfc3164, MessageDelimiters.CrLf)).DeliverEvents(new[] { "lost" });
            Assert.False(refused.IsSuccess);
        }

        [Fact]
        public async Task Syslog_sends_over_tls12_with_a_client_certificate_from_file()
        {
            var certs = Path.Combine(Repository.Root, "stubs", "PlatformStandIn", "certs");
            var serverCertificate = new X509Certificate2(Path.Combine(certs, "server.pfx"), "standin");
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            X509Certificate clientCertificate = null;
            var received = Task.Run(async () =>
            {
                using (var client = await listener.AcceptTcpClientAsync())
                using (var tls = new SslStream(client.GetStream(), false, (s, certificate, chain, errors) => { clientCertificate = certificate; return certificate != null; }))
                {
                    tls.AuthenticateAsServer(serverCertificate, true, SslProtocols.Tls12, false);
                    return new StreamReader(tls).ReadToEnd();
                }
            });

            var configuration = Syslog(MessageTransportProtocol.Tcp, port, MessageFormats.Rfc5424, MessageDelimiters.Null);
            configuration.SecureProtocols = new[] { SecurityProtocols.Tls12 };
            configuration.CertLoadSource = SyslogCertificateLoadSource.File;
            configuration.ClientCertificateLocation = Path.Combine(certs, "client.pfx");
            configuration.ClientCertificatePassword = "standin";
            var result = SyslogChannel(configuration).DeliverEvents(new[] { "secret event" });

            Assert.True(result.IsSuccess, result.Exception?.Message);
            Assert.EndsWith(" - secret event\0", await received);
            Assert.Contains("CN=importer-client", clientCertificate.Subject);
            listener.Stop();
        }
    }

    public static class Repository
    {
        public static string Root
        {
            get
            {
                var folder = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(folder.FullName, "EventsFeederImporter.slnx")))
                    folder = folder.Parent;
                return folder.FullName;
            }
        }
    }
}
