/*
 * Tests the channels that ChannelsFactory builds from JSON configuration. Each test starts a
 * loopback peer, delivers a small batch and checks the bytes or files that arrive. The Syslog
 * tests cover UDP, plain TCP, TLS 1.2 with a client certificate, and the circuit breaker after
 * repeated failures. The second class covers LocalDisk file naming, splitting and cleanup, and
 * Kafka through KafkaMockBroker. Repository.Root finds the solution folder so the TLS test can
 * load certificate files from the repository.
 */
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
using Polly.CircuitBreaker;
using Xunit;

namespace EventsFeederImporter.Tests
{
    public class ChannelTests
    {
        /// <summary>
        /// Serializes the typed configuration to a JObject, the form the factory reads, and names
        /// the channel after its port. Single throws unless the factory returns exactly one
        /// channel.
        /// </summary>
        static Channel CreateSyslogChannel(SyslogChannelConfiguration configuration) =>
            ChannelsFactory.Create(new[] { new ChannelConfiguration { Type = "Syslog", Name = "Syslog" + configuration.Port, Configuration = JObject.FromObject(configuration) } }).Single();

        static SyslogChannelConfiguration SyslogConfiguration(MessageTransportProtocol transport, int port, MessageFormats format, MessageDelimiters delimiter) =>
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
            // Binding to port 0 lets the system pick a free port, which the next line reads back
            // for the channel.
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
                // The second datagram must carry "second", so the whitespace-only middle event
                // produces no datagram.
                var result = CreateSyslogChannel(SyslogConfiguration(MessageTransportProtocol.Udp, port, MessageFormats.Rfc5424, MessageDelimiters.Lf)).DeliverEvents(new[] { "first", " ", "second" });

                Assert.True(result.IsSuccess);
                var first = Encoding.UTF8.GetString((await udp.ReceiveAsync()).Buffer);
                var second = Encoding.UTF8.GetString((await udp.ReceiveAsync()).Buffer);
                // In RFC 5424 order the fields after the timestamp are host, app name, process id,
                // message id and "-" for empty structured data. The message id follows the event's
                // position in the array: 0 here, and 2 for "second" below, because the skipped
                // blank event still holds index 1. The Lf delimiter is the trailing \n.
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

            var result = CreateSyslogChannel(SyslogConfiguration(MessageTransportProtocol.Tcp, port, MessageFormats.Rfc3164, MessageDelimiters.CrLf)).DeliverEvents(new[] { "one", "two" });

            Assert.True(result.IsSuccess);
            using (var client = await accepted)
            {
                // ReadToEnd returns only once the channel closes its side of the connection, so
                // this read also needs DeliverEvents to close the socket after the batch. Both
                // events arrive on one stream, in order, each ending with CrLf.
                var text = new StreamReader(client.GetStream()).ReadToEnd();
                // The RFC 3164 header is a month abbreviation, a space-padded day, the time and a
                // host, with no year and no version field.
                Assert.Matches(@"^<134>\w{3} [ \d]\d \d\d:\d\d:\d\d \S+ one\r\n<134>.* two\r\n$", text);
            }
            listener.Stop();

            // After Stop nothing listens on the port, so every connection attempt of this new
            // channel fails.
            var closed = CreateSyslogChannel(SyslogConfiguration(MessageTransportProtocol.Tcp, port, MessageFormats.Rfc3164, MessageDelimiters.CrLf));
            Assert.False(closed.DeliverEvents(new[] { "lost" }).IsSuccess);
            // Five failed batches in a row suspend the channel: the sixth is not even tried.
            for (var i = 0; i < 4; i++)
                closed.DeliverEvents(new[] { "lost" });
            // The BrokenCircuitException comes back in the result's Exception property;
            // DeliverEvents does not throw it.
            Assert.IsAssignableFrom<BrokenCircuitException>(closed.DeliverEvents(new[] { "lost" }).Exception);
        }

        [Fact]
        public async Task Syslog_sends_over_tls12_with_a_client_certificate_from_file()
        {
            var certs = Path.Combine(Repository.Root, "stubs", "PlatformStandIn", "certs");
            var serverCertificate = new X509Certificate2(Path.Combine(certs, "server.pfx"), "");
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            string clientCertificate = null;
            // The server runs on its own task because AuthenticateAsServer and ReadToEnd block
            // until the channel connects, completes the handshake and closes the stream.
            var received = Task.Run(async () =>
            {
                using (var client = await listener.AcceptTcpClientAsync())
                using (var tls = new SslStream(client.GetStream(), false, (s, certificate, chain, errors) => { clientCertificate = certificate?.Subject; return certificate != null; }))
                {
                    // The arguments require a client certificate, allow TLS 1.2 only and skip the
                    // revocation check, so a channel that offers no certificate or another
                    // protocol fails here.
                    tls.AuthenticateAsServer(serverCertificate, true, SslProtocols.Tls12, false);
                    return new StreamReader(tls).ReadToEnd();
                }
            });

            // The Null delimiter ends each message with a zero character, which the \0 in the
            // assertion below checks.
            var configuration = SyslogConfiguration(MessageTransportProtocol.Tcp, port, MessageFormats.Rfc5424, MessageDelimiters.Null);
            configuration.SecureProtocols = new[] { SecurityProtocols.Tls12 };
            configuration.CertLoadSource = SyslogCertificateLoadSource.File;
            configuration.ClientCertificateLocation = Path.Combine(certs, "client.pfx");
            configuration.ClientCertificatePassword = "standin";
            var result = CreateSyslogChannel(configuration).DeliverEvents(new[] { "secret event" });

            // The exception message becomes the assertion text, so a failed handshake shows its
            // cause.
            Assert.True(result.IsSuccess, result.Exception?.Message);
            Assert.EndsWith(" - secret event\0", await received);
            // clientCertificate is set during the handshake on the server task, which the await
            // above has already finished.
            Assert.Contains("CN=importer-client", clientCertificate);
            listener.Stop();
        }
    }

    public class LocalDiskAndKafkaChannelTests
    {
        /// <summary>
        /// The anonymous objects are serialized unchanged, so their property names reach the
        /// factory as written: camelCase for LocalDisk and PascalCase for Kafka.
        /// </summary>
        static Channel Create(string type, object configuration) =>
            ChannelsFactory.Create(new[] { new ChannelConfiguration { Type = type, Name = type + "1", Configuration = JObject.FromObject(configuration) } }).Single();

        [Fact]
        public void LocalDisk_names_files_by_minute_window_splits_big_files_and_deletes_the_oldest()
        {
            using (var folder = new TestFolder())
            {
                // Two files of 614,400 bytes (1,228,800 together) exceed the one-megabyte
                // directory cap. Removing the first-written file, whose name also sorts first,
                // leaves 614,400 bytes, which is under it.
                File.WriteAllBytes(Path.Combine(folder.Events, "20000101-00.log"), new byte[600 * 1024]);
                File.WriteAllBytes(Path.Combine(folder.Events, "20000101-01.log"), new byte[600 * 1024]);
                var before = DateTime.Now;
                // Cleanup happens while the channel is created, because the checks below run
                // before any delivery. The file size limit is 102,400 bytes.
                var channel = Create("LocalDisk", new { fullPath = folder.Events, fileSplitFormat = "15m", fileSizeLimitInBytes = 102400, directoryMaxSizeInMb = 1, fileExtension = "log" });
                Assert.False(File.Exists(Path.Combine(folder.Events, "20000101-00.log")));
                Assert.True(File.Exists(Path.Combine(folder.Events, "20000101-01.log")));

                // 112,640 characters is over the limit, yet the whole event must land in the
                // window file. The next delivery must go to a new file with the -(000001) suffix.
                var big = new string('x', 110 * 1024);
                Assert.True(channel.DeliverEvents(new[] { big }).IsSuccess);
                Assert.True(channel.DeliverEvents(new[] { "after the limit" }).IsSuccess);

                // Date and hour, then the minute rounded down to a multiple of 15. For example,
                // 14:37 gives 1430, since 37 / 15 * 15 = 30 in integer arithmetic.
                Func<DateTime, string> window = d => $"{d:yyyyMMdd-HH}{d.Minute / 15 * 15:00}";
                // Both the time before creation and now are tried, so the file is still found if a
                // 15-minute boundary passes during the test.
                var name = new[] { window(before), window(DateTime.Now) }.First(n => File.Exists(Path.Combine(folder.Events, n + ".log")));
                Assert.Equal(big + Environment.NewLine, File.ReadAllText(Path.Combine(folder.Events, name + ".log")));
                Assert.Equal("after the limit" + Environment.NewLine, File.ReadAllText(Path.Combine(folder.Events, name + "-(000001).log")));
            }
        }

        [Fact]
        public void Kafka_produces_each_event_to_the_topic_and_fails_the_batch_when_the_broker_is_gone()
        {
            using (var broker = new KafkaMockBroker("events"))
            {
                var channel = Create("Kafka", new { BootstrapServers = new[] { broker.BootstrapServers }, TopicName = "events" });
                // The empty event must not be produced: kcat would print it as an empty line, and
                // Read(2) could return that in place of k2.
                Assert.True(channel.DeliverEvents(new[] { "k1", "", "k2" }).IsSuccess);
                Assert.Equal(new[] { "k1", "k2" }, broker.Read(2).OrderBy(m => m));

                // Killing kcat takes the mock cluster down. The using block's later Dispose then
                // finds the process exited and does nothing.
                broker.Dispose();
                Assert.False(channel.DeliverEvents(new[] { "k3" }).IsSuccess);
            }
        }
    }

    public static class Repository
    {
        public static string Root
        {
            get
            {
                var folder = new DirectoryInfo(AppContext.BaseDirectory);
                // Walks up from the test binaries' folder to the first folder that holds the
                // solution file. Past the filesystem root, Parent is null, so a missing file ends
                // in a NullReferenceException.
                while (!File.Exists(Path.Combine(folder.FullName, "EventsFeederImporter.slnx")))
                    folder = folder.Parent;
                return folder.FullName;
            }
        }
    }
}
