/*
 * Validates and normalizes the local-disk channel settings, then turns the split-format string
 * into a mode plus optional minute windows that FileNameBuilder uses for names. Size values below
 * the minimum are raised and logged, not rejected. A blank path, a null format or an unsupported
 * format throws. Supported formats are one hour or 30, 15, 10, 5 or 1 minutes, matched
 * case-insensitively.
 */
using System;
using System.Collections.Generic;
using Panda.Trazes;
using Serilog;

namespace EventsFeederImporter.Sdk.Delivery.Channels.LocalDisk
{
    public class LocalDiskChannelConfiguration
    {
        private readonly ILogger _log = Serilog.Log.Logger;

        private static readonly HashSet<string> SupportedFileSplitFormats = new HashSet<string>(new []{"1h", "30m", "15m", "10m", "5m", "1m"}, StringComparer.InvariantCultureIgnoreCase);
        
        public LocalDiskChannelConfiguration(string fullPath, string fileSplitFormat, long fileSizeLimitInBytes, int directoryMaxSizeInMb, string fileExtension = "")
        {
            // Whitespace-only paths are rejected along with null and empty ones, all with
            // ArgumentNullException.
            if(string.IsNullOrWhiteSpace(fullPath))
                throw new ArgumentNullException(nameof(fullPath));

            if(fileSplitFormat == null)
                throw new ArgumentNullException(nameof(fileSplitFormat));

            // A leading zero does not make a C# literal octal, so the minimum is 102400 bytes.
            if(fileSizeLimitInBytes < 01024L*100L) //100 KB
            {
                fileSizeLimitInBytes = 01024L*100L; // 100 KB minimun
                Log.Logger.Information($"[{GetType().Name}] The size limit should have a minimum of 100 KB, so it will set to its default value (100KB)");
            }

            // Zero or negative becomes 1 MB.
            if(directoryMaxSizeInMb <= 0)
            {
                directoryMaxSizeInMb = 1;
                _log.Information($"[{GetType().Name}] The max size should have a minimum of 1 MB, so it will set to its default value (1MB)");
            }

            FullPath = fullPath;
            FileSizeLimitInBytes = fileSizeLimitInBytes;
            DirectoryMaxSizeInMb = directoryMaxSizeInMb;
            FileExtension = fileExtension;
            OriginalFileSplitFormat = fileSplitFormat;
            
            // Runs after the other properties are set, so an unsupported format throws only at the
            // end and no instance is returned.
            ParseFileSplitFormat(fileSplitFormat);
        }

        public string FullPath { get; }
        
        public string FileExtension { get; }
        
        public string OriginalFileSplitFormat { get; }

        public long FileSizeLimitInBytes { get; }

        public int DirectoryMaxSizeInMb { get; }

        public FileSplitMode FileSplitFormat { get; private set; }

        public bool ShouldUseFileSplitWindows { get; private set; }

        /// <summary>
        /// Start minute of each window within the hour; empty when windows are not used.
        /// </summary>
        public HashSet<int> FileSplitWindows { get; private set; }

        private void ParseFileSplitFormat(string fileSplitFormat)
        {
            TRACE?.Verbose(new { FileSplitFormat });

            if(!SupportedFileSplitFormats.Contains(fileSplitFormat))
            {
                var message = $"The fileSplitFormat [{fileSplitFormat}] is not valid. Supported values: {string.Join(",", SupportedFileSplitFormats)}";
                
                TRACE?.Error(message);
                
                throw new InvalidOperationException(message);
            }

            var isHours = fileSplitFormat.EndsWith("h", StringComparison.InvariantCultureIgnoreCase);
            FileSplitFormat = isHours ? FileSplitMode.Hour : FileSplitMode.Minute;

            // Drops the unit letter and parses the number, e.g. "30m" gives 30 and "1h" gives 1.
            var window = int.Parse(fileSplitFormat.Substring(0, fileSplitFormat.Length-1));

            // One hour or one minute needs no sub-windows, because the hour or the minute itself
            // is the window.
            if(window == 1)
            {
                ShouldUseFileSplitWindows = false;
                FileSplitWindows = new HashSet<int>();

                return;
            }

            ShouldUseFileSplitWindows = true;
            // The one-element int array holds 0, so minute 0 always starts the first window.
            FileSplitWindows = new HashSet<int>(new int[1]);

            // e.g. 10 gives 0, 10, 20, 30, 40 and 50; 30 gives 0 and 30.
            for(int minutes = window; minutes < 60; minutes += window)
            {
                FileSplitWindows.Add(minutes);
            }
        }
    }
}
