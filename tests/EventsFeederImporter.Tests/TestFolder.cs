using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace EventsFeederImporter.Tests
{
    /// <summary>
    /// A temporary folder holding a copy of the shipped configuration.json, edited by the test.
    /// </summary>
    public sealed class TestFolder : IDisposable
    {
        /// <summary>
        /// Under Mono each child program's output reader holds a pool thread; enough threads keep
        /// the tests' own calls from waiting behind them.
        /// </summary>
        static TestFolder() => System.Threading.ThreadPool.SetMinThreads(64, 64);

        public TestFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "efi-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
            Directory.CreateDirectory(Events);
            File.Copy(System.IO.Path.Combine(AppContext.BaseDirectory, "configuration.json"), ConfigurationPath);
            Edit(c => c["Delivery"][0]["Channels"][0]["Configuration"]["fullPath"] = Events);
        }

        public string Path { get; }
        public string Events => System.IO.Path.Combine(Path, "events");
        public string ConfigurationPath => System.IO.Path.Combine(Path, "configuration.json");

        public JObject Configuration => JObject.Parse(File.ReadAllText(ConfigurationPath));

        public void Edit(Action<JObject> edit)
        {
            var configuration = Configuration;
            edit(configuration);
            File.WriteAllText(ConfigurationPath, configuration.ToString());
        }

        public void Dispose()
        {
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }
}
