/*
 * Checks and normalizes the local-disk settings. It turns the split-format text into a mode plus
 * optional minute windows, which FileNameBuilder uses to round timestamps. Sizes out of range are
 * raised to a minimum instead of being rejected, while an unknown split format throws.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EventsFeederImporter.Sdk.Delivery.Channels.LocalDisk
{
    public class LocalDiskChannelConfiguration
    {
        /// <summary>
        /// Only these exact texts are accepted, compared without regard to case. So "30M" works,
        /// but "20m" or "2h" does not.
        /// </summary>
        private static readonly HashSet<string> SupportedFileSplitFormats;

        static LocalDiskChannelConfiguration()
        {
            SupportedFileSplitFormats = new HashSet<string>(new[] { "1h", "30m", "15m", "10m", "5m", "1m" }, StringComparer.InvariantCultureIgnoreCase);
        }

        private readonly ILogger _log = Log.Logger;

        public LocalDiskChannelConfiguration(
            string fullPath,
            string fileSplitFormat,
            long fileSizeLimitInBytes,
            int directoryMaxSizeInMb,
            string fileExtension = "")
        {
            if (string.IsNullOrWhiteSpace(fullPath))
                throw new ArgumentNullException(nameof(fullPath));

            if (fileSplitFormat == null)
                throw new ArgumentNullException(nameof(fileSplitFormat));

            // 102400 bytes is 100 KB. Any smaller limit, including 0 or a negative value, is
            // raised to it.
            if (fileSizeLimitInBytes < 102400)
            {
                fileSizeLimitInBytes = 102400;
                System.Traze.PInfo(Log.Logger, $"[{GetType().Name}] The size limit should have a minimum of 100 KB, so it will set to its default value (100KB)", ".ctor");
            }

            // Zero or a negative value becomes 1 MB.
            if (directoryMaxSizeInMb <= 0)
            {
                directoryMaxSizeInMb = 1;
                System.Traze.PInfo(_log, $"[{GetType().Name}] The max size should have a minimum of 1 MB, so it will set to its default value (1MB)", ".ctor");
            }

            FullPath = fullPath;
            FileSizeLimitInBytes = fileSizeLimitInBytes;
            DirectoryMaxSizeInMb = directoryMaxSizeInMb;
            FileExtension = fileExtension;
            // The raw text is kept for tracing. The parsed form goes into the properties below.
            OriginalFileSplitFormat = fileSplitFormat;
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
        /// Holds the start minute of each window within an hour. It is empty when windows are not
        /// used.
        /// </summary>
        public HashSet<int> FileSplitWindows { get; private set; }

        private void ParseFileSplitFormat(string fileSplitFormat)
        {
            System.Traze.PVerbose(_log, new { FileSplitFormat });
            if (!SupportedFileSplitFormats.Contains(fileSplitFormat))
            {
                string errmsg = "The fileSplitFormat [" + fileSplitFormat + "] is not valid. Supported values: " + string.Join(",", SupportedFileSplitFormats);

                System.Traze.PError(_log, errmsg, null);
                throw new InvalidOperationException(errmsg);
            }

            // Only "1h" ends in h, so Hour mode never uses windows.
            FileSplitFormat = fileSplitFormat.EndsWith("h", StringComparison.InvariantCultureIgnoreCase)
                ? FileSplitMode.Hour
                : FileSplitMode.Minute;

            // Strips the unit letter: "30m" gives 30, and "1h" gives 1.
            var number = int.Parse(fileSplitFormat.Substring(0, fileSplitFormat.Length - 1));

            // One-unit formats name each file by the full hour or minute, so no windows are
            // needed.
            if (number == 1)
            {
                ShouldUseFileSplitWindows = false;
                FileSplitWindows = new HashSet<int>();
                return;
            }

            ShouldUseFileSplitWindows = true;

            // Window starts are the multiples of the number below 60. So 15 gives 0, 15, 30 and
            // 45, and 10 gives 0, 10, 20, 30, 40 and 50.
            FileSplitWindows = new HashSet<int> { 0 };
            for (int i = number; i < 60; i += number)
                FileSplitWindows.Add(i);
        }
    }
}
