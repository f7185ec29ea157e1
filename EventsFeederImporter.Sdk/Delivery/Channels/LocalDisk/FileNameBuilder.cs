/*
 * Decides which file each batch goes into and when a new file starts. A name is built from the
 * clock, rounded to the configured hour, minute or minute window, plus a per-window counter suffix
 * and an optional extension. GetCurrentFilePath compares the new name with the last one it handed
 * out. A new window resets the counter, and an oversized file in the same window increments it.
 * Both cases raise NewFile.
 */

using Serilog;

using System;
using System.IO;
using System.Linq;

namespace EventsFeederImporter.Sdk.Delivery.Channels.LocalDisk
{
    public class FileNameBuilder
    {
        /// <summary>
        /// The lock is static, so every builder in the process takes turns on one lock, not only
        /// the callers of one instance.
        /// </summary>
        private static readonly object LockObject = new object();
        public const string FileNameSplitFormat = "-({0:D6})";
        private readonly LocalDiskChannelConfiguration _configuration;
        private readonly Func<string, IFileAccessor> _fileAccessorFactory;
        private readonly ILogger _log = Log.Logger;
        /// <summary>
        /// Counts overflow files in the current window. At 0 there is no suffix, so the first file
        /// of a window has a plain name.
        /// </summary>
        private int _fileNumberInWindow;
        /// <summary>
        /// Starts empty, so the first call never matches and always raises NewFile.
        /// </summary>
        private string _lastFileName = string.Empty;
        public Func<DateTime> Now { get; set; } = () => DateTime.Now;

        public FileNameBuilder(
            LocalDiskChannelConfiguration configuration,
            Func<string, IFileAccessor> fileAccessorFactory
            )
        {
            _configuration = configuration
                ?? throw new ArgumentNullException(nameof(configuration));

            _fileAccessorFactory = fileAccessorFactory
                ?? throw new ArgumentNullException(nameof(fileAccessorFactory));
        }

        public event EventHandler<NewFileEventArgs> NewFile;

        /// <summary>Gets the current PATH of the file where the events must be written, 
        /// even the file doesn't exists.
        /// Thread safe</summary>
        public string GetSafeCurrentFilePath()
        {
            var date = Now();
            var fileName = GetCurrentFileName(date);
            return GetCurrentFilePath(fileName);
        }


        public string GetCurrentFilePath()
        {
            System.Traze.PVerbose(_log);
            lock (LockObject)
            {
                var dateNow = Now();
                var fileName = GetCurrentFileName(dateNow);
                var filePath = GetCurrentFilePath(fileName);
                // The same name as last time means the same window and counter, so only the file
                // size decides whether to roll over.
                if (_lastFileName.Equals(fileName))
                {
                    var actualFileAccessor = _fileAccessorFactory(filePath);
                    // The comparison is strictly greater than, so a file at exactly the limit
                    // still gets the next batch. The check runs before the write, so a file can
                    // pass the limit by one batch.
                    if (actualFileAccessor.Length > _configuration.FileSizeLimitInBytes)
                    {
                        _fileNumberInWindow++;
                        // The name is rebuilt with the incremented counter. Going from 0 to 1 adds
                        // the suffix -(000001).
                        fileName = GetCurrentFileName(dateNow);
                        filePath = GetCurrentFilePath(fileName);
                        _lastFileName = fileName;
                        OnNewFile(new NewFileEventArgs(filePath));
                        System.Traze.PVerbose(_log, new { filePath });
                        return filePath;
                    }
                    else
                        return filePath;
                }
                else
                {
                    // The window changed, or this is the first call. The counter resets and the
                    // name is rebuilt, because the name computed above still carried the previous
                    // window's counter.
                    _fileNumberInWindow = 0;
                    fileName = GetCurrentFileName(dateNow);
                    filePath = GetCurrentFilePath(fileName);
                    _lastFileName = fileName;
                    OnNewFile(new NewFileEventArgs(filePath));

                    System.Traze.PVerbose(_log, new { filePath });
                    return filePath;
                }
            }
        }

        

        public static string GetFileNameFromDate(DateTime date, int fileNumberInWindow, LocalDiskChannelConfiguration configuration)
        {
            System.Traze.PVerbose(Log.Logger, new { date, fileNumberInWindow, configuration });
            var fileIndex = FormattedSplitIndex(fileNumberInWindow);
            switch (configuration.FileSplitFormat)
            {
                case FileSplitMode.Hour: return $"{date:yyyyMMdd-HH}{fileIndex}";

                case FileSplitMode.Minute:
                    {
                        if (!configuration.ShouldUseFileSplitWindows)
                        {
                            return $"{date:yyyyMMdd-HHmm}{fileIndex}";
                        }
                        // Picks the latest window start that is not after the current minute. With
                        // windows 0, 15, 30 and 45, minute 37 gives 30, so the name ends in HH30.
                        // The set always holds 0, so a match always exists.
                        var minute = configuration.FileSplitWindows.Last(x => x <= date.Minute);
                        return $"{date:yyyyMMdd-HH}{minute:00}{fileIndex}";
                    }

                default: return $"{date:yyyyMMdd-HH}{fileIndex}";
            }
        }

        /// <summary>Gets the file file name. Not the whole path</summary>
        private string GetCurrentFileName(DateTime date)
        {
            System.Traze.PVerbose(_log, new { date });
            var fileNameFromDate = GetFileNameFromDate(date, _fileNumberInWindow, _configuration);

            // Leading dots are stripped, so "log" and ".log" both give ".log". A null or empty
            // extension gives none.
            var fileExtension = !string.IsNullOrEmpty(_configuration.FileExtension)
                ? $".{_configuration.FileExtension.TrimStart('.')}"
                : string.Empty;

            System.Traze.PVerbose(_log, new { fileNameFromDate, fileExtension });
            return $"{fileNameFromDate}{fileExtension}";
        }

        private static string FormattedSplitIndex(int fileNumberInWindow)
        {
            System.Traze.PVerbose(Log.Logger, new { fileNumberInWindow });
            // Counter 0 gives no suffix, and counter 2 gives -(000002).
            return fileNumberInWindow == 0
                ? string.Empty
                : string.Format(FileNameSplitFormat, fileNumberInWindow);
        }


        private string GetCurrentFilePath(string fileName)
        {
            System.Traze.PVerbose(Log.Logger, new { fileName });
            return Path.Combine(_configuration.FullPath, fileName);
        }

        protected virtual void OnNewFile(NewFileEventArgs args)
        {
            System.Traze.PVerbose(_log, new { args });
            NewFile?.Invoke(this, args);
        }
    }
}
