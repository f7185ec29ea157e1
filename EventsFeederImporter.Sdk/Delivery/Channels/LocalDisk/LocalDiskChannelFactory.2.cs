/*
 * Creates LocalDisk channels from a JSON metadata block. Create reads the settings into the nested
 * Configuration type and fills defaults, which yields a LocalDiskChannelConfiguration. It then
 * wires one FileNameBuilder and one DirectoryManager to that configuration and passes all three to
 * the channel, whose constructor starts the manager.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using Panda.Trazes;
using static Panda.Trazes.Trace;

namespace EventsFeederImporter.Sdk.Delivery.Channels.LocalDisk
{
    public class LocalDiskChannelFactory : ChannelFactory<LocalDiskChannel>
    {
        /// <summary>
        /// JSON shape of the channel metadata; the serializer requires only fullPath.
        /// </summary>
        public class Configuration
        {
            [JsonRequired]
            [JsonProperty("fullPath")]
            public string FullPath {get;set;}

            [JsonProperty("fileSplitFormat")]
            public string FileSplitFormat {get;set;}

            [JsonProperty("fileSizeLimitInBytes")]
            public long FileSizeLimitInBytes {get;set;}

            [JsonProperty("directoryMaxSizeInMb")]
            public int DirectoryMaxSizeInMb {get;set;}

            [JsonProperty("fileExtension")]
            public string FileExtension {get;set;}
        }

        private readonly ILogger _log = Serilog.Log.Logger;

        public override bool CanCreate(string type)
        {
            TRACE?.Verbose();
            
            // The match ignores case, so "localdisk" is accepted too.
            return "LocalDisk".Equals(type, StringComparison.InvariantCultureIgnoreCase);
        }

        public override Channel Create(string name, JToken metadata)
        {
            TRACE?.Verbose(new { name }, _log);

            var configuration = BuildConfiguration(metadata);

            var fileNameBuilder = new FileNameBuilder(
                configuration,
                filePath => new FileInfoFileAccessor(filePath));

            var directoryManager = new DirectoryManager(
                configuration,
                fileNameBuilder,
                new DirectoryAccessor(),
                filePath => new FileInfoFileAccessor(filePath));
            
            TRACE?.Verbose(new { name, configuration, fileNameBuilder, directoryManager }, _log);
            
            return new LocalDiskChannel(name, configuration, fileNameBuilder, directoryManager);
        }

        private static LocalDiskChannelConfiguration BuildConfiguration(JToken metadata)
        {
            TRACE?.Verbose();
            
            // Json.NET throws here if fullPath is absent, because of JsonRequired, before the try
            // block is entered.
            var config = metadata.ToObject<Configuration>();

            try
            {
                // A fullPath that is present but blank is caught here instead.
                if(string.IsNullOrWhiteSpace(config.FullPath))
                {
                    throw new InvalidOperationException("[fullPath] property has not value in LocalDiskChannel configuration");
                }

                if(string.IsNullOrWhiteSpace(config.FileSplitFormat))
                {
                    config.FileSplitFormat = "1h";
                }

                // Only exactly 0, which includes an omitted value, gets the 1 GiB default; a
                // negative value reaches the constructor, which raises it to 102400 bytes.
                if(config.FileSizeLimitInBytes == 0)
                {
                    config.FileSizeLimitInBytes = 1073741824L; // A 1GB file
                }

                // Likewise only 0 becomes 10240 MB, while a negative value is raised to 1 MB by
                // the constructor.
                if(config.DirectoryMaxSizeInMb == 0)
                {
                    config.DirectoryMaxSizeInMb = 10240; // 10GB
                }

                TRACE?.Verbose(new { config });

                return new LocalDiskChannelConfiguration(config.FullPath, config.FileSplitFormat, config.FileSizeLimitInBytes, config.DirectoryMaxSizeInMb, config.FileExtension);
            }
            catch(Exception ex)
            {
                TRACE?.Error(ex.GetMesages(), ex);
                
                throw ex;
            }
        }
    }
}
