/*
 * Drives the configuration assistant end to end: each test makes a TestFolder, runs the assistant
 * under mono through Program.InTerminal, writes all its answers to standard input at once, and
 * then checks the folder's configuration JSON and any files the host delivered. Run waits for the
 * script to exit, stops the folder's host and returns the output passed through Program.Plain.
 * Tests that need the host to finish a delivery call Start with a linger time instead, wait on
 * StandIn.WaitFor for a completed state, kill the script and stop the host themselves.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using EventsFeederImporter.Sdk.Configuration;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EventsFeederImporter.Tests
{
    /// <summary>
    /// The assistant run in a pseudo-terminal, as a user runs it, with keys typed in order.
    /// </summary>
    public class AssistantTests
    {
        /// <summary>
        /// Runs the assistant; the terminal stays open for linger seconds after it ends, so that
        /// the host it starts can run.
        /// </summary>
        static Process Start(TestFolder folder, string keys, int linger = 0)
        {
            // CopyTo runs only when the assistant is not yet in the folder, so the proxy test's
            // second and third runs reuse the first copy.
            if (!File.Exists(Path.Combine(folder.Path, "EventsFeederImporter.ConfigAssistant.exe")))
                Program.CopyTo(folder);
            // With the default linger of 0 the sleep returns at once and the script ends with the
            // assistant.
            var script = Process.Start(Program.InTerminal(folder, $"mono EventsFeederImporter.ConfigAssistant.exe; sleep {linger}"));
            // Every answer is written up front, not in reply to prompts; the assistant reads them
            // in order, so one missing or extra character shifts all later answers.
            script.StandardInput.Write(keys);
            script.StandardInput.Flush();
            return script;
        }

        static string Run(TestFolder folder, string keys)
        {
            using (var script = Start(folder, keys))
            {
                // Reading the output to its end before WaitForExit keeps the script from blocking
                // on a full output pipe while this side waits.
                var output = script.StandardOutput.ReadToEnd();
                script.WaitForExit();
                // Stopping the host here keeps a host started by this run from still running
                // during the next Run in the same folder.
                StopHost(folder);
                return Program.Plain(output);
            }
        }

        /// <summary>
        /// pkill -f matches the whole command line, so only hosts started from this folder's
        /// Host.exe are killed; WaitForExit lets pkill finish before the caller goes on.
        /// </summary>
        static void StopHost(TestFolder folder) => Process.Start("pkill", $"-f \"{folder.Path}/EventsFeederImporter.Host.exe\"").WaitForExit();

        [Fact]
        public void Keeping_the_settings_leaves_the_file_alone_and_starts_the_host()
        {
            using (var folder = new TestFolder())
            {
                var id = StandIn.Unique("a");
                StandIn.SaveRefreshToken(folder, id);
                var before = folder.Configuration;
                StandIn.Put("siemfeeder-" + id, Encoding.UTF8.GetBytes("kept"));
                using (var script = Start(folder, "n", 120))
                {
                    // Once the delivery is reported completed, the script is killed rather than
                    // left to finish its 120 second sleep.
                    StandIn.WaitFor("siemfeeder-" + id, "completed");
                    script.Kill();
                }
                StopHost(folder);
                Assert.Equal(new[] { "kept" }, File.ReadAllLines(Directory.GetFiles(folder.Events).Single()));
                // Only the host's own token refresh changed the file.
                var after = folder.Configuration;
                // Any difference outside Tokens fails DeepEquals, so the answer n must not have
                // rewritten any other setting.
                before.Remove("Tokens");
                after.Remove("Tokens");
                Assert.True(JToken.DeepEquals(before, after));
            }
        }

        [Fact]
        public void Proxy_and_wess_answers_are_stored_and_no_keeps_the_channels()
        {
            using (var folder = new TestFolder())
            {
                var channels = folder.Configuration["Delivery"].ToString();
                // Going by the assertions and the two later runs: the second y turns the proxy on,
                // the y after host:port leads to user and password, w picks the WESS platform
                // whose four answers follow, j becomes SelectedRegion and the final n keeps the
                // channels.
                var output = Run(folder, "yyproxy.example:3128\ryproxyuser\rproxy&pass\rwapikey1\racc1\raccess1\rsecret1\rxjn");
                var configuration = folder.Configuration;
                var proxy = configuration["Proxy"];
                Assert.Equal("proxy.example", (string)proxy["Proxy"]);
                Assert.Equal(3128, (int)proxy["Proxy_Port"]);
                Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes("proxyuser")), (string)proxy["PUS"]);
                Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes("proxy&pass")), (string)proxy["PUPS"]);
                // Both proxy credentials are stored as Base64 of their UTF-8 bytes, so the plain
                // password must not appear anywhere in the file.
                Assert.DoesNotContain("proxy&pass", File.ReadAllText(folder.ConfigurationPath));
                var webProxy = proxy.ToObject<ProxyConfiguration>().ToWebProxy();
                // ToWebProxy turns the stored value back into the original password for the
                // proxy's credentials.
                Assert.Equal("proxy&pass", webProxy.Credentials.GetCredential(webProxy.GetProxy(new Uri("http://platform.example/")), "Basic").Password);
                Assert.Equal("AmqpWebSockets", (string)configuration["AzureServiceBus"]["TransportType"]);
                Assert.True((bool)configuration["WESSplatform"]);
                Assert.Equal("j", (string)configuration["WESSConfiguration"]["SelectedRegion"]);
                var region = configuration["WESSConfiguration"]["configs"]["j"];
                Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes("access1:secret1")), (string)region["WESSAuthServiceConfiguration"]["credentials"]["WESSUSCR"]);
                Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes("acc1")), (string)region["WESSPACConfiguration"]["WESSCID"]);
                Assert.Equal("apikey1", (string)region["WESSPACConfiguration"]["Syririo_API_Key"]);
                Assert.Equal(channels, configuration["Delivery"].ToString());
                Assert.Contains("Starting Event Importer...", output);

                output = Run(folder, "yyproxy.example\rnwapikey1\racc1\raccess1\rsecret1\ren");
                Assert.Contains("Event Importer will use the default web port proxy.example:80", output);
                Assert.Equal(80, (int)folder.Configuration["Proxy"]["Proxy_Port"]);

                Run(folder, "ynmdrgbzx5\rhjg0\rjqhykj8\rppubpp2\rbt");
                Assert.Null(folder.Configuration["Proxy"]);
                // With the proxy turned off, the Proxy section is removed and the transport goes
                // back from AmqpWebSockets to Amqp.
                Assert.Equal("Amqp", (string)folder.Configuration["AzureServiceBus"]["TransportType"]);
            }
        }

        [Fact]
        public void Current_platform_and_three_channels_are_saved_and_the_host_runs_with_them()
        {
            using (var folder = new TestFolder())
            using (var broker = new KafkaMockBroker("events"))
            {
                var id = StandIn.Unique("a");
                // Port 0 lets the system pick a free port, which is read back for the answers and
                // for the expected channel name Syslog plus port.
                var syslog = new TcpListener(IPAddress.Loopback, 0);
                syslog.Start();
                var port = ((IPEndPoint)syslog.LocalEndpoint).Port;
                var drop = Path.Combine(folder.Path, "drop");
                Directory.CreateDirectory(drop);
                StandIn.Put("siemfeeder-" + id, Encoding.UTF8.GetBytes("saved"));
                folder.Edit(c => c.Remove("Delivery"));
                var keys = $"ync{StandIn.User}\r{StandIn.Password}\r{id}\r" +
                           $"yf\r/does/not/exist\r{drop}\rlog\r" +
                           $"yxk{broker.BootstrapServers}\revents\rn\r" +
                           $"ys5\r127.0.0.1:abc\r127.0.0.1:{port}\rt\rn\rr\rn";
                using (var script = Start(folder, keys, 120))
                {
                    StandIn.WaitFor("siemfeeder-" + id, "completed");
                    script.Kill();
                }
                StopHost(folder);
                syslog.Stop();

                var configuration = folder.Configuration;
                Assert.False((bool)configuration["WESSplatform"]);
                Assert.Equal("pac.siemfeeder.readonly." + id, (string)configuration["PandaAuthService"]["Scope"]);
                Assert.False(string.IsNullOrEmpty((string)configuration["Tokens"]["RefreshToken"]));
                var formatter = configuration["Delivery"].Single();
                Assert.Equal("NoOp", (string)formatter["Type"]);
                Assert.Equal(new[] { "LD1", "events", "Syslog" + port }, formatter["Channels"].Select(c => (string)c["Name"]));
                Assert.Equal(drop, (string)formatter["Channels"][0]["Configuration"]["fullPath"]);
                Assert.Equal("127.0.0.1", (string)formatter["Channels"][2]["Configuration"]["Host"]);
                // The drop folder must hold exactly one .log file whose only line is the saved
                // payload.
                Assert.Equal(new[] { "saved" }, File.ReadAllLines(Directory.GetFiles(drop, "*.log").Single()));
            }
        }

        [Fact]
        public void A_wrong_password_shows_the_error_and_does_not_start_the_host()
        {
            using (var folder = new TestFolder())
            {
                var output = Run(folder, $"ync{StandIn.User}\rwrong\ra400\r\r");
                Assert.Contains("Something went wrong", output);
                Assert.DoesNotContain("Starting Event Importer", output);
                // No Tokens section means the failed login wrote no token to the file.
                Assert.Null(folder.Configuration["Tokens"]);
            }
        }
    }
}
