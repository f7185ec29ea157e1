/*
 * Runs the whole host, Program, against the StandIn service. Each test prepares a TestFolder
 * configuration, queues messages with StandIn.Put under a fresh id, starts the host, and waits
 * with StandIn.WaitFor until the service reports the messages completed or dead-lettered. The
 * checks then read what the channels delivered, the saved configuration, the host's output and its
 * exit code. The tests cover the token and WESS platforms, fan-out to three channels,
 * dead-lettering, recovery from a revoked bus token, a bad refresh token, and the device code flow
 * of PandaAuthServiceClient.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using EventsFeederImporter.Sdk.AuthService;
using EventsFeederImporter.Sdk.Configuration;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EventsFeederImporter.Tests
{
    /// <summary>
    /// The host run as a user runs it, against the platform stand-in.
    /// </summary>
    public class HostTests
    {
        /// <summary>
        /// The GZipStream must be disposed before ToArray so that its last block and trailer reach
        /// the MemoryStream. ToArray still works after the wrapper has closed that stream.
        /// </summary>
        static byte[] Gzip(string text)
        {
            using (var memory = new MemoryStream())
            {
                using (var gzip = new GZipStream(memory, CompressionMode.Compress))
                {
                    var bytes = Encoding.UTF8.GetBytes(text);
                    gzip.Write(bytes, 0, bytes.Length);
                }
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Collects every line from every file in the events folder. Lines keep their order within
        /// a file; files come in the order Directory.GetFiles returns them.
        /// </summary>
        static string[] DeliveredLines(TestFolder folder) =>
            Directory.GetFiles(folder.Events).SelectMany(File.ReadAllLines).ToArray();

        [Fact]
        public void Token_platform_delivers_plain_and_gzip_messages_and_stops_on_ctrl_c()
        {
            using (var folder = new TestFolder())
            {
                // The fresh id gives this test its own queue name, siemfeeder- plus the id.
                var id = StandIn.Unique("c");
                StandIn.SaveRefreshToken(folder, id);
                // The refresh token as saved before the host runs, compared after delivery to show
                // that the host stored a new one.
                var stored = (string)folder.Configuration["Tokens"]["RefreshToken"];
                // Mixed CRLF and LF endings still split into three events. The gzip message below
                // carries no encoding argument and is recognized by its content.
                StandIn.Put("siemfeeder-" + id, Encoding.UTF8.GetBytes("e1\r\ne2\ne3"));
                StandIn.Put("siemfeeder-" + id, Gzip("g1\ng2"));
                using (var host = new Program(folder))
                {
                    // Blocks until both queued messages report completed, so the delivered files
                    // are final when read.
                    StandIn.WaitFor("siemfeeder-" + id, "completed", "completed");
                    // Sorted, so the check does not depend on which message was handled first.
                    Assert.Equal(new[] { "e1", "e2", "e3", "g1", "g2" }, DeliveredLines(folder).OrderBy(l => l));
                    Assert.NotEqual(stored, (string)folder.Configuration["Tokens"]["RefreshToken"]);

                    // Interrupt returns the host's exit code, which must be 0. The host must also
                    // log that the bus stopped and must have written files to the log folder.
                    Assert.Equal(0, host.Interrupt());
                    Assert.Contains("ServiceBus stopped", host.Output);
                    Assert.NotEmpty(Directory.GetFiles(Path.Combine(folder.Path, "log")));
                }
            }
        }

        [Fact]
        public void Every_event_reaches_local_disk_kafka_and_syslog()
        {
            using (var folder = new TestFolder())
            using (var broker = new KafkaMockBroker("events"))
            using (var syslog = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var id = StandIn.Unique("c");
                var port = ((IPEndPoint)syslog.Client.LocalEndPoint).Port;
                // The Kafka and Syslog channels are added next to the channels already in the
                // first formatter. Those include the local disk channel that DeliveredLines reads.
                folder.Edit(c =>
                {
                    var channels = (JArray)c["Delivery"][0]["Channels"];
                    channels.Add(JObject.FromObject(new { Type = "Kafka", Name = "events", Configuration = new { BootstrapServers = new[] { broker.BootstrapServers }, TopicName = "events" } }));
                    // The same Syslog settings as in ChannelTests, with enum values written as
                    // their names, as the settings file holds them.
                    channels.Add(JObject.FromObject(new { Type = "Syslog", Name = "Syslog" + port, Configuration = new { Host = "127.0.0.1", Port = port, TransportProtocol = "Udp", MessageFormat = "Rfc5424", MessageDelimiter = "Lf", SecureProtocols = new[] { "None" }, MaxBufferSize = 2048, IterationMs = 10, IterationCount = 10 } }));
                });
                StandIn.SaveRefreshToken(folder, id);
                StandIn.Put("siemfeeder-" + id, Encoding.UTF8.GetBytes("a\nb"));
                using (new Program(folder))
                {
                    StandIn.WaitFor("siemfeeder-" + id, "completed");
                    // Not sorted: both events come from one message and must keep their order on
                    // disk.
                    Assert.Equal(new[] { "a", "b" }, DeliveredLines(folder));
                    Assert.Equal(new[] { "a", "b" }, broker.Read(2).OrderBy(m => m));
                    // A 30-second timeout makes a missing datagram fail with a SocketException
                    // instead of blocking the test.
                    syslog.Client.ReceiveTimeout = 30000;
                    var sender = new IPEndPoint(IPAddress.Any, 0);
                    var received = new[] { syslog.Receive(ref sender), syslog.Receive(ref sender) }.Select(Encoding.UTF8.GetString).ToArray();
                    Assert.Matches(@"^<134>1 .* - a\n$", received[0]);
                    Assert.Matches(@"^<134>1 .* - b\n$", received[1]);
                }
            }
        }

        [Fact]
        public void Wess_platform_delivers()
        {
            using (var folder = new TestFolder())
            {
                var id = StandIn.Unique("acc");
                // The platform switch and region are raw JSON edits. The credentials below go
                // through the typed configuration's selected WESS objects and are saved by
                // UpdateConfiguration with IsInit set.
                folder.Edit(c =>
                {
                    c["WESSplatform"] = true;
                    c["WESSConfiguration"]["SelectedRegion"] = "j";
                });
                var manager = new EventsFeederConfigurationManager(folder.ConfigurationPath);
                var configuration = manager.ReadConfiguration();
                configuration.SelectedWESSAuthServiceConfiguration.credentials.clientId = StandIn.WessAccessId;
                configuration.SelectedWESSAuthServiceConfiguration.credentials.client_secret = StandIn.WessPassword;
                configuration.SelectedWESSPACConfiguration.WGC_id = id;
                configuration.SelectedWESSPACConfiguration.Syririo_API_Key = StandIn.WessApiKey;
                manager.UpdateConfiguration(configuration, new EventsFeederConfigurationOptions { IsInit = true });

                // WESS queues use the wess- prefix, where the token platform uses siemfeeder-.
                StandIn.Put("wess-" + id, Encoding.UTF8.GetBytes("w1\nw2"));
                using (new Program(folder))
                {
                    StandIn.WaitFor("wess-" + id, "completed");
                    Assert.Equal(new[] { "w1", "w2" }, DeliveredLines(folder));
                }
            }
        }

        [Fact]
        public void Unknown_encoding_is_dead_lettered_and_undeliverable_messages_are_retried_then_dead_lettered()
        {
            using (var folder = new TestFolder())
            {
                var id = StandIn.Unique("c");
                // A port that nothing listens on, so every Syslog delivery fails.
                var closedPort = SdkTests.FreePort();
                folder.Edit(c =>
                {
                    // With 2 retries, a message is handed over at most 1 + 2 = 3 times before it
                    // is dead-lettered, which the second deliveryCount checks.
                    c["AzureServiceBus"]["MaxMessageDeliveryRetries"] = 2;
                    // Replaces all channels with this one TCP Syslog channel, so no event can be
                    // delivered anywhere.
                    c["Delivery"][0]["Channels"] = JArray.FromObject(new[] { new { Type = "Syslog", Name = "Syslog", Configuration = new { Host = "127.0.0.1", Port = closedPort, TransportProtocol = "Tcp", MessageFormat = "Rfc5424", MessageDelimiter = "Lf", SecureProtocols = new[] { "None" } } } });
                });
                StandIn.SaveRefreshToken(folder, id);
                // The third argument marks the message with the br encoding, which the extractor
                // does not know.
                StandIn.Put("siemfeeder-" + id, Encoding.UTF8.GetBytes("x"), "br");
                StandIn.Put("siemfeeder-" + id, Encoding.UTF8.GetBytes("never delivered"));
                using (var host = new Program(folder))
                {
                    var messages = StandIn.WaitFor("siemfeeder-" + id, "dead-lettered", "dead-lettered");
                    // The unknown encoding is dead-lettered on its first delivery, without
                    // retries.
                    Assert.Equal(1, (int)messages[0]["deliveryCount"]);
                    Assert.Equal(3, (int)messages[1]["deliveryCount"]);
                    Assert.Contains("has been returned to the queue", host.Output);
                }
            }
        }

        [Fact]
        public void A_revoked_bus_token_makes_the_host_reconfigure_and_go_on()
        {
            using (var folder = new TestFolder())
            {
                var id = StandIn.Unique("c");
                StandIn.SaveRefreshToken(folder, id);
                StandIn.Put("siemfeeder-" + id, Encoding.UTF8.GetBytes("before"));
                using (var host = new Program(folder))
                {
                    StandIn.WaitFor("siemfeeder-" + id, "completed");
                    // Revokes the bus credentials on the service. The host must log a restart and
                    // keep consuming from the same queue.
                    StandIn.Post("/control/revoke");
                    host.WaitForOutput("ServiceBus restarted");
                    StandIn.Put("siemfeeder-" + id, Encoding.UTF8.GetBytes("after"));
                    StandIn.WaitFor("siemfeeder-" + id, "completed", "completed");
                    Assert.Equal(new[] { "before", "after" }, DeliveredLines(folder));
                }
            }
        }

        [Fact]
        public void A_wrong_refresh_token_is_logged_and_the_host_stops()
        {
            using (var folder = new TestFolder())
            {
                // A refresh token the service never issued.
                folder.Edit(c => c["Tokens"] = new JObject { ["RefreshToken"] = "not-issued", ["ObtainedAtUtcDate"] = "2026-01-01T00:00:00Z" });
                using (var host = new Program(folder))
                {
                    // The host must end on its own after the failed redemption, and its output
                    // must name the error.
                    host.Exit();
                    Assert.Contains("Error redeeming the refresh token", host.Output);
                }
            }
        }

        [Fact]
        public async Task Device_code_flow_waits_for_approval_then_returns_tokens_and_stops_on_an_expired_code()
        {
            using (var folder = new TestFolder())
            {
                var client = new PandaAuthServiceClient(new HttpClient(), new EventsFeederConfigurationManager(folder.ConfigurationPath).ReadConfiguration().PandaAuthService);
                var code = await client.DeviceAuthorizationAsync("pac.siemfeeder.readonly.c900");
                // Not awaited, so polling runs in the background while the code is still
                // unapproved.
                var tokens = client.GetDeviceAccessTokenAsync(code.DeviceCode);
                // After three seconds without approval, polling must still be waiting rather than
                // failing or returning.
                await Task.Delay(3000);
                Assert.False(tokens.IsCompleted);

                // Approving the user code through the service's control endpoint lets the next
                // poll return both tokens.
                StandIn.Post("/oauth/device/approve?user_code=" + code.UserCode);
                var issued = await tokens;
                Assert.False(string.IsNullOrEmpty(issued.AccessToken));
                Assert.False(string.IsNullOrEmpty(issued.RefreshToken));

                // A used device code has expired: polling stops with the auth error.
                await Assert.ThrowsAsync<EventsFeederImporter.Sdk.PandaEventsFeederException>(() => client.GetDeviceAccessTokenAsync(code.DeviceCode));
            }
        }
    }
}
