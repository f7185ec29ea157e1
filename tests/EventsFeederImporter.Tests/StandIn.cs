using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using EventsFeederImporter.Sdk.AuthService;
using EventsFeederImporter.Sdk.Configuration;
using Newtonsoft.Json.Linq;

namespace EventsFeederImporter.Tests
{
    /// <summary>
    /// The platform stand-in as tests/run.sh starts it, and the programs run from a folder of their own.
    /// </summary>
    public static class StandIn
    {
        public const string Url = "http://127.0.0.1:8400";
        public const string User = "user@example.com";
        public const string Password = "password";
        public const string WessAccessId = "wess-access-id";
        public const string WessPassword = "wess-password";
        public const string WessApiKey = "wess-api-key";

        static readonly HttpClient Http = new HttpClient();

        /// <summary>
        /// A customer or account id of its own, so that each test has topics of its own.
        /// </summary>
        public static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);

        public static void Put(string topic, byte[] body, string contentEncoding = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, $"{Url}/control/topics/{topic}/subscriptions/importer/messages") { Content = new ByteArrayContent(body) };
            if (contentEncoding != null) request.Headers.Add("X-Content-Encoding", contentEncoding);
            Sync(() => Http.SendAsync(request)).EnsureSuccessStatusCode();
        }

        public static JObject[] Messages(string topic) =>
            JArray.Parse(Sync(() => Http.GetStringAsync($"{Url}/control/messages"))).Cast<JObject>().Where(m => (string)m["topic"] == topic).ToArray();

        public static void Post(string path) => Sync(() => Http.PostAsync(Url + path, new StringContent(""))).EnsureSuccessStatusCode();

        /// <summary>
        /// Waits for the call away from the test's synchronization context, which async tests run on.
        /// </summary>
        static T Sync<T>(Func<Task<T>> call) => Task.Run(call).Result;

        /// <summary>
        /// Waits until the messages of the topic reach the given states, in order of sequence number.
        /// </summary>
        public static JObject[] WaitFor(string topic, params string[] states)
        {
            JObject[] messages = null;
            for (var until = DateTime.UtcNow.AddSeconds(90); DateTime.UtcNow < until; Thread.Sleep(250))
            {
                messages = Messages(topic).OrderBy(m => (long)m["sequenceNumber"]).ToArray();
                if (messages.Select(m => (string)m["state"]).SequenceEqual(states)) return messages;
            }
            throw new TimeoutException("Messages of " + topic + ": " + string.Join(", ", messages.Select(m => m.ToString(Newtonsoft.Json.Formatting.None))));
        }

        /// <summary>
        /// A refresh token for the customer, saved under Tokens as the assistant saves it.
        /// </summary>
        public static void SaveRefreshToken(TestFolder folder, string customerId)
        {
            var manager = new EventsFeederConfigurationManager(folder.ConfigurationPath);
            var client = new PandaAuthServiceClient(new HttpClient(), manager.ReadConfiguration().PandaAuthService);
            var tokens = Sync(() => client.ExchangeUserCredentialForAccessTokenAsync(User, Password, "pac.siemfeeder.readonly." + customerId));
            manager.UpdateConfiguration(new EventsFeederConfigurationOptions { OAuthTokens = tokens });
        }
    }

    /// <summary>
    /// The built programs copied into a test folder, beside its configuration.json.
    /// </summary>
    public sealed class Program : IDisposable
    {
        readonly Process _process;
        readonly StringBuilder _output = new StringBuilder();

        public static void CopyTo(TestFolder folder)
        {
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory).Where(f => !f.EndsWith("configuration.json") && !Path.GetFileName(f).StartsWith("EventsFeederImporter.Tests")))
                File.Copy(file, Path.Combine(folder.Path, Path.GetFileName(file)));
        }

        /// <summary>
        /// The command in a pseudo-terminal, as in a user's terminal: Mono handles Ctrl+C only there,
        /// and only with a terminal type (with TERM=dumb its console reads no keys and leaves Ctrl+C
        /// to the default, which kills it).
        /// </summary>
        public static ProcessStartInfo InTerminal(TestFolder folder, string command)
        {
            var start = new ProcessStartInfo("script", $"-qfec \"{command}\" /dev/null") { WorkingDirectory = folder.Path, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true };
            start.EnvironmentVariables["TERM"] = "xterm";
            return start;
        }

        /// <summary>
        /// Terminal output without its escape sequences.
        /// </summary>
        public static string Plain(string output) => Regex.Replace(output, @"\x1b\[[0-9;?]*[a-zA-Z=>]|\x1b[=>]", "");

        public Program(TestFolder folder, string exe = "EventsFeederImporter.Host.exe")
        {
            CopyTo(folder);
            // Mono itself in the foreground (exec), not a shell that Ctrl+C kills.
            var start = InTerminal(folder, $"exec mono {exe}");
            start.RedirectStandardError = true;
            _process = Process.Start(start);
            _process.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public string Output { get { lock (_output) return Plain(_output.ToString()); } }

        public void WaitForOutput(string text, int seconds = 60)
        {
            for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; Thread.Sleep(200))
                if (Output.Contains(text)) return;
            throw new TimeoutException($"No [{text}] in:\n{Output}");
        }

        /// <summary>
        /// Ctrl+C, as a user stops the host in a terminal.
        /// </summary>
        public int Interrupt()
        {
            _process.StandardInput.Write("\x03");
            _process.StandardInput.Flush();
            return Exit();
        }

        public int Exit(int seconds = 60)
        {
            if (!_process.WaitForExit(seconds * 1000)) throw new TimeoutException("Still running:\n" + Output);
            _process.WaitForExit();
            return _process.ExitCode;
        }

        public void Dispose()
        {
            if (!_process.HasExited) _process.Kill();
        }
    }
}
