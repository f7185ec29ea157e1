/*
 * Tests SDK pieces without running the host. EventsFeederBuilder is checked against a TestFolder
 * configuration, and EventsFeederConfigurationManager for how it merges channel options.
 * TokenManager is checked for how it persists tokens, and PandaAccessControlClient against a local
 * HttpListener that rejects the first bearer token. MessageEventsExtractor is checked with gzip,
 * deflate and an unknown encoding. FreePort supplies an unused loopback port here and to the host
 * tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using EventsFeederImporter.Sdk;
using EventsFeederImporter.Sdk.AccessControl;
using EventsFeederImporter.Sdk.AuthService;
using EventsFeederImporter.Sdk.Configuration;
using EventsFeederImporter.Sdk.Delivery;
using EventsFeederImporter.Sdk.Delivery.Compression;
using Microsoft.Azure.ServiceBus;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EventsFeederImporter.Tests
{
    public class SdkTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Builder_creates_a_feeder_for_each_platform(bool wess)
        {
            using (var folder = new TestFolder())
            {
                folder.Edit(c => c["WESSplatform"] = wess);
                var feeder = new EventsFeederBuilder(new EventsFeederConfigurationManager(folder.ConfigurationPath)).Create();
                Assert.NotNull(feeder);
            }
        }

        [Fact]
        public void Builder_stops_on_a_formatter_that_does_not_validate()
        {
            using (var folder = new TestFolder())
            {
                // An empty channel list in the first formatter makes Create throw with a message
                // that names the problem.
                folder.Edit(c => c["Delivery"][0]["Channels"] = new JArray());
                var error = Assert.Throws<PandaEventsFeederException>(() => new EventsFeederBuilder(new EventsFeederConfigurationManager(folder.ConfigurationPath)).Create());
                Assert.Contains("No channels configured", error.Message);
            }
        }

        [Fact]
        public void Channel_options_are_saved_into_the_noop_formatter_and_leave_the_others()
        {
            using (var folder = new TestFolder())
            {
                // Inserting a formatter at index 0 moves the one named Default to index 1. The
                // update must write the LocalDisk options into Default only, keeping the formatter
                // order and the other formatter's empty channel list.
                folder.Edit(c => ((JArray)c["Delivery"]).Insert(0, new JObject { ["Type"] = "Other", ["Name"] = "other", ["Channels"] = new JArray() }));
                new EventsFeederConfigurationManager(folder.ConfigurationPath).UpdateConfiguration(new EventsFeederConfigurationOptions
                {
                    DeliveryChannels = new Dictionary<string, object> { ["LocalDisk"] = new EventsFeederConfigurationOptions.LocalDiskConfigOptions { DropFolder = folder.Events, FileExtension = "txt" } }
                });
                var delivery = folder.Configuration["Delivery"];
                Assert.Equal(new[] { "other", "Default" }, delivery.Select(f => (string)f["Name"]));
                Assert.Empty(delivery[0]["Channels"]);
                // Single requires Default to end up with exactly one channel. The option
                // FileExtension is saved under the JSON key fileExtension.
                Assert.Equal("txt", (string)delivery[1]["Channels"].Single()["Configuration"]["fileExtension"]);
            }
        }

        [Fact]
        public void Token_manager_saves_a_changed_refresh_token_only()
        {
            using (var folder = new TestFolder())
            {
                // Only a refresh token is saved. LoadTokens reads it, and Ready stays false until
                // an access token arrives.
                folder.Edit(c => c["Tokens"] = new JObject { ["RefreshToken"] = "old", ["ObtainedAtUtcDate"] = "2020-01-01T00:00:00Z" });
                var tokenManager = new TokenManager(new EventsFeederConfigurationManager(folder.ConfigurationPath));
                tokenManager.LoadTokens();
                Assert.Equal("old", tokenManager.RefreshToken);
                Assert.False(tokenManager.Ready);

                // With the same refresh token, Ready turns true, but the saved ObtainedAtUtcDate
                // is not rewritten, so its year is still the stored one.
                tokenManager.UpdateTokens(new TokensInfo { AccessToken = "a1", RefreshToken = "old" });
                Assert.True(tokenManager.Ready);
                Assert.Equal(2020, folder.Configuration["Tokens"]["ObtainedAtUtcDate"].Value<DateTime>().Year);

                // A changed refresh token is written to the file along with the current UTC time
                // as ObtainedAtUtcDate.
                tokenManager.UpdateTokens(new TokensInfo { AccessToken = "a2", RefreshToken = "new" });
                Assert.Equal("a2", tokenManager.AccessToken);
                Assert.Equal("new", folder.Configuration["Tokens"]["RefreshToken"].Value<string>());
                Assert.Equal(DateTime.UtcNow.Year, folder.Configuration["Tokens"]["ObtainedAtUtcDate"].Value<DateTime>().Year);
            }
        }

        [Fact]
        public async Task Access_control_asks_for_a_new_token_after_a_401()
        {
            var port = FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            var bearers = new List<string>();
            // Serves exactly two requests. Any bearer other than "Bearer fresh" gets a 401 with
            // invalid_token, and that one gets the bus configuration. Each header is recorded
            // before the response is sent, so bearers is complete once the client has its result.
            var serving = Task.Run(() =>
            {
                for (var i = 0; i < 2; i++)
                {
                    var context = listener.GetContext();
                    var bearer = context.Request.Headers["Authorization"];
                    bearers.Add(bearer);
                    var body = bearer == "Bearer fresh"
                        ? "{\"Verb\":\"GET\",\"Url\":\"sb://127.0.0.1/\",\"Headers\":[{\"Key\":\"x-panda-topic\",\"Value\":\"https://127.0.0.1/t1\"},{\"Key\":\"x-panda-subcription\",\"Value\":\"https://127.0.0.1/t1/subscriptions/s1/\"},{\"Key\":\"Authorization\",\"Value\":\"SAS\"}]}"
                        : "{\"error\":\"invalid_token\"}";
                    context.Response.StatusCode = bearer == "Bearer fresh" ? 200 : 401;
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
            try
            {
                // MaxRetries = 0 turns off plain retries, so the second request can only be the
                // one the 401 triggers with a new token.
                var client = new PandaAccessControlClient(new HttpClient(), new PandaAccessControlConfiguration { Endpoint = $"http://127.0.0.1:{port}/pac", MaxRetries = 0 });
                var newTokenRequests = 0;
                // The callback counts requests for a new token and always returns fresh; it must
                // run exactly once.
                var configuration = await client.GetServiceBusConfigurationAsync("expired", () => { newTokenRequests++; return Task.FromResult("fresh"); });

                Assert.Equal(1, newTokenRequests);
                Assert.Equal(new[] { "Bearer expired", "Bearer fresh" }, bearers);
                Assert.Equal("sb://127.0.0.1/", configuration.Endpoint);
                Assert.Equal("t1", configuration.TopicName);
                Assert.Equal("s1", configuration.SubscriptionName);
                Assert.Equal("SAS", configuration.SharedAccessSignature);
                await serving;
            }
            finally
            {
                // Closing in finally also stops the listener when an assertion fails before both
                // requests were served.
                listener.Close();
            }
        }

        [Fact]
        public void Extractor_decompresses_gzip_by_magic_bytes_and_deflate_by_header_and_dead_letters_unknown_encodings()
        {
            var extractor = new MessageEventsExtractor();
            // CRLF and LF both split lines, and the empty line between l2 and l3 yields no event.
            var text = Encoding.UTF8.GetBytes("l1\r\nl2\n\nl3");

            // With no encoding header, gzip is recognized by its leading magic bytes.
            Assert.Equal(new[] { "l1", "l2", "l3" }, extractor.GetEventsFromMessage(new Message(new GZipCompressor().Compress(text))).Events);

            var deflated = new Message(new DeflateCompressor().Compress(text));
            // Deflate output has no such marker, so it is decoded when X-Content-Encoding says
            // deflate.
            deflated.UserProperties["X-Content-Encoding"] = "deflate";
            Assert.Equal(new[] { "l1", "l2", "l3" }, extractor.GetEventsFromMessage(deflated).Events);
            Assert.Equal(text, new DeflateCompressor().Decompress(new DeflateCompressor().Compress(text)));

            var unknown = new Message(text);
            unknown.UserProperties["X-Content-Encoding"] = "br";
            var result = extractor.GetEventsFromMessage(unknown);
            // An encoding the extractor does not know gives no events and a dead-letter result.
            Assert.Null(result.Events);
            Assert.Equal(EventMessageResult.DeadLetter, result.EventMessageProcessResult.Result);
        }

        /// <summary>
        /// Binds port 0 to get a free loopback port and releases it before returning, so nothing
        /// listens on it until a caller binds it.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
