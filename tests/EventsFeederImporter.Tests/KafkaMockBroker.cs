/*
 * Starts a kcat consumer whose test.mock.num.brokers setting makes librdkafka create a mock
 * cluster. The cluster's address is read from the mock debug output on stderr and exposed as
 * BootstrapServers. Each stdout line, one per consumed message from the start of the topic, is
 * added under a lock to a list that Read polls. Dispose kills the process, which takes the cluster
 * down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;

namespace EventsFeederImporter.Tests
{
    /// <summary>
    /// librdkafka's mock cluster, hosted by Debian's kcat, which also consumes the topic and prints
    /// each message on a line of its own.
    /// </summary>
    public sealed class KafkaMockBroker : IDisposable
    {
        private readonly Process _kcat;
        private readonly List<string> _messages = new List<string>();

        /// <summary>
        /// Raises the thread pool minimum for the whole test process, once, before the first broker
        /// exists.
        /// </summary>
        static KafkaMockBroker() => ThreadPool.SetMinThreads(64, 64);

        public KafkaMockBroker(string topic)
        {
            _kcat = Process.Start(new ProcessStartInfo("kcat", $"-C -t {topic} -b localhost:1 -X test.mock.num.brokers=1 -d mock -o beginning -u")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            var found = new ManualResetEventSlim();
            _kcat.ErrorDataReceived += (s, e) =>
            {
                var match = e.Data == null ? null : Regex.Match(e.Data, @"bootstrap\.servers=(\S+)");
                if (match != null && match.Success && BootstrapServers == null)
                {
                    BootstrapServers = match.Groups[1].Value;
                    found.Set();
                }
            };
            _kcat.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_messages) _messages.Add(e.Data); };
            _kcat.BeginErrorReadLine();
            _kcat.BeginOutputReadLine();
            // The stderr reader must be running before this wait, or the address line would be
            // missed. After 20 seconds without it, the constructor throws.
            if (!found.Wait(TimeSpan.FromSeconds(20)))
                throw new InvalidOperationException("kcat's mock cluster did not start");
        }

        public string BootstrapServers { get; private set; }

        /// <summary>
        /// Polls every 100 ms for up to 30 seconds. It returns every line collected so far, which
        /// may be more than count, and on timeout returns fewer lines without throwing.
        /// </summary>
        public string[] Read(int count)
        {
            var until = DateTime.UtcNow.AddSeconds(30);
            while (DateTime.UtcNow < until)
            {
                lock (_messages)
                    if (_messages.Count >= count) return _messages.ToArray();
                Thread.Sleep(100);
            }
            lock (_messages) return _messages.ToArray();
        }

        public void Dispose()
        {
            if (!_kcat.HasExited)
            {
                _kcat.Kill();
                _kcat.WaitForExit();
            }
        }
    }
}
