/*
 * Recognizes the LocalDisk channel type and builds a channel from its JSON metadata. Missing
 * values get defaults before the checked configuration is built. The same FileNameBuilder is then
 * passed to both the DirectoryManager and the channel, each with a factory that wraps a path in a
 * FileInfoFileAccessor.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Serilog;

using System;

namespace EventsFeederImporter.Sdk.Delivery.Channels.LocalDisk
{
    public class LocalDiskChannelFactory : ChannelFactory<LocalDiskChannel>
    {
        private readonly ILogger _log = Log.Logger;

        public override bool CanCreate(string type)
        {
            System.Traze.PVerbose(_log);
            // The match ignores case, so "localdisk" also qualifies. Null gives false.
            return "LocalDisk".Equals(type, StringComparison.InvariantCultureIgnoreCase);
        }

        public override Channel Create(string name, JToken metadata)
        {
            System.Traze.PVerbose(_log, new { name });

            var config = BuildConfiguration(metadata);

            var fileNameBuilder = new FileNameBuilder(config, (filePath) => new FileInfoFileAccessor(filePath));
            // Receives the same builder instance that the channel writes through.
            var directoryManager = new DirectoryManager(config, fileNameBuilder, new DirectoryAccessor(), (filePath) => new FileInfoFileAccessor(filePath));

            System.Traze.PVerbose(_log, new { name, configuration = config, fileNameBuilder, directoryManager });

            return new LocalDiskChannel(name, config, fileNameBuilder, directoryManager);
        }

        private static LocalDiskChannelConfiguration BuildConfiguration(JToken metadata)
        {
            System.Traze.PVerbose(Log.Logger);
            // JsonRequired makes a missing or null fullPath fail here, before the try block, so
            // that error is not logged below.
            var config = metadata.ToObject<Configuration>();

            try
            {
                // Catches empty or whitespace-only paths, which JsonRequired lets through.
                if (string.IsNullOrWhiteSpace(config.FullPath))
                    throw new InvalidOperationException("[fullPath] property has not value in LocalDiskChannel configuration");

                if (string.IsNullOrWhiteSpace(config.FileSplitFormat))
                    config.FileSplitFormat = "1h";

                // Only 0, which includes a missing property, gets the 1 GiB default (1073741824
                // bytes). Negative values pass through and are raised to 100 KB by the
                // configuration.
                if (config.FileSizeLimitInBytes == 0)
                    config.FileSizeLimitInBytes = 1024 * 1024 * 1024;

                // A missing value or 0 becomes 10240 MB. Negative values become 1 MB in the
                // configuration.
                if (config.DirectoryMaxSizeInMb == 0)
                    config.DirectoryMaxSizeInMb = 10 * 1024;

                System.Traze.PVerbose(Log.Logger, new { config });

                return new LocalDiskChannelConfiguration(
                    config.FullPath, config.FileSplitFormat,
                    config.FileSizeLimitInBytes, config.DirectoryMaxSizeInMb,
                    config.FileExtension);

            }
            catch (Exception ex)
            {
                System.Traze.PError(Log.Logger, ex.GetMesages(), ex);
                throw ex;
            }


        }

        /// <summary>
        /// The JSON shape of the channel metadata, with camelCase property names.
        /// </summary>
        public class Configuration
        {
            [JsonRequired]
            [JsonProperty("fullPath")]
            public string FullPath { get; set; }

            [JsonProperty("fileSplitFormat")]
            public string FileSplitFormat { get; set; }

            [JsonProperty("fileSizeLimitInBytes")]
            public long FileSizeLimitInBytes { get; set; }

            [JsonProperty("directoryMaxSizeInMb")]
            public int DirectoryMaxSizeInMb { get; set; }

            [JsonProperty("fileExtension")]
            public string FileExtension { get; set; }
        }
    }
}
