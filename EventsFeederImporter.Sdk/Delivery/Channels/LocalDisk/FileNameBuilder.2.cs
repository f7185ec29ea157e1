/*
 * Picks the path of the file events are appended to: the name comes from the current time window,
 * with a numbered suffix once the current file outgrows the size limit. GetCurrentFilePath keeps
 * the last name and the in-window part counter as state, reads the existing file's size through
 * the injected accessor factory, and raises NewFile whenever it switches to a different name.
 * GetFileNameFromDate builds the base name, GetCurrentFileName adds the extension and the string
 * overload of GetCurrentFilePath prefixes the directory.
 */
using System;
using System.IO;
using System.Linq;
using Panda.Trazes;
using Serilog;
using static Panda.Trazes.Trace;

namespace EventsFeederImporter.Sdk.Delivery.Channels.LocalDisk
{
    public class FileNameBuilder
    {
        /// <summary>
        /// Six-digit zero-padded part number, e.g. counter 3 gives "-(000003)".
        /// </summary>
        public const string FileNameSplitFormat = "-({0:D6})";

        /// <summary>
        /// Static, so every builder instance in the process serializes on this one lock.
        /// </summary>
        private static readonly object LockObject = new object();

        private readonly ILogger _log = Serilog.Log.Logger;
        private readonly LocalDiskChannelConfiguration _configuration;
        private readonly Func<string, IFileAccessor> _fileAccessorFactory;

        /// <summary>
        /// Empty at start, so the first GetCurrentFilePath call always takes the new-file branch
        /// and raises NewFile.
        /// </summary>
        private string _lastFileName = string.Empty;
        private int _fileNumberInWindow;
        
        /// <summary>
        /// Replaceable clock; the default is local time, so window names follow the machine's time
        /// zone.
        /// </summary>
        public Func<DateTime> Now { get; set; } = () => DateTime.Now;

        public FileNameBuilder(
            LocalDiskChannelConfiguration configuration,
            Func<string, IFileAccessor> fileAccessorFactory)
        {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _fileAccessorFactory = fileAccessorFactory ?? throw new ArgumentNullException(nameof(fileAccessorFactory));
        }

        /// <summary>
        /// Computes the path for the current time and counter without taking the lock, changing the
        /// counter or raising NewFile.
        /// </summary>
        public string GetSafeCurrentFilePath()
        {
            var now = Now();
            var fileName = GetCurrentFileName(now);

            return GetCurrentFilePath(fileName);
        }

        public string GetCurrentFilePath()
        {
            TRACE?.Verbose();

            lock(LockObject)
            {
                var now = Now();
                var fileName = GetCurrentFileName(now);
                var filePath = GetCurrentFilePath(fileName);

                // A matching name means the same time window and the same part number as the
                // previous call.
                if(_lastFileName.Equals(fileName))
                {
                    // A new accessor per call reads the file's present size; a file that does not
                    // exist yet counts as 0 bytes.
                    var file = _fileAccessorFactory(filePath);

                    if (file.Length > _configuration.FileSizeLimitInBytes)
                    {
                        // Moves one part forward per call, and the new suffixed name is recorded
                        // and returned without checking its own size.
                        _fileNumberInWindow++;

                        fileName = GetCurrentFileName(now);
                        filePath = GetCurrentFilePath(fileName);
                        _lastFileName = fileName;

                        OnNewFile(new NewFileEventArgs(filePath));
                        
                        TRACE?.Verbose(new { filePath });
                        
                        return filePath;
                    }

                    return filePath;
                }

                // New window or first call: the counter restarts so the name has no suffix, and
                // the name is rebuilt because the one computed above still used the old counter.
                _fileNumberInWindow = 0;
                
                fileName = GetCurrentFileName(now);
                filePath = GetCurrentFilePath(fileName);
                _lastFileName = fileName;

                OnNewFile(new NewFileEventArgs(filePath));
                
                TRACE?.Verbose(new { filePath });
                
                return filePath;
            }
        }

        public static string GetFileNameFromDate(DateTime date, int fileNumberInWindow, LocalDiskChannelConfiguration configuration)
        {
            TRACE?.Verbose(new {date, fileNumberInWindow, configuration});

            var fileSplitIndex = FormattedSplitIndex(fileNumberInWindow);

            switch(configuration.FileSplitFormat)
            {
                case FileSplitMode.Hour:
                    return $"{date:yyyyMMdd-HH}{fileSplitIndex}";

                case FileSplitMode.Minute when !configuration.ShouldUseFileSplitWindows:
                    return $"{date:yyyyMMdd-HHmm}{fileSplitIndex}";

                case FileSplitMode.Minute:
                    // For "15m" the set holds 0, 15, 30 and 45 in the order added; at minute 37
                    // Last picks 30, giving yyyyMMdd-HH30. Window 0 is always present, so some
                    // window always matches.
                    var currentWindow = configuration.FileSplitWindows.Last(x => x <= date.Minute);
                    return $"{date:yyyyMMdd-HH}{currentWindow:00}{fileSplitIndex}";

                default:
                    return $"{date:yyyyMMdd-HH}{fileSplitIndex}";
            }
        }

        private string GetCurrentFileName(DateTime date)
        {
            TRACE?.Verbose(new { date });

            var fileName = GetFileNameFromDate(date, _fileNumberInWindow, _configuration);

            // "txt", ".txt" and "..txt" all become ".txt", while null or empty gives no extension.
            var fileExt = !string.IsNullOrEmpty(_configuration.FileExtension)
                ? "." + _configuration.FileExtension.TrimStart('.')
                : string.Empty;

            TRACE?.Verbose(new {fileName, fileExt});
            
            return fileName + fileExt;
        }

        private static string FormattedSplitIndex(int fileNumberInWindow)
        {
            TRACE?.Verbose(new { fileNumberInWindow });

            // Part 0 gets no suffix, so the first file in each window keeps the bare time-based
            // name.
            if(fileNumberInWindow != 0)
            {
                return string.Format(FileNameSplitFormat, fileNumberInWindow);
            }

            return string.Empty;
        }

        private string GetCurrentFilePath(string fileName)
        {
            TRACE?.Verbose(new { fileName });

            return Path.Combine(_configuration.FullPath, fileName);
        }

        public event EventHandler<NewFileEventArgs> NewFile;

        protected virtual void OnNewFile(NewFileEventArgs args)
        {
            TRACE?.Verbose(new { args });

            NewFile?.Invoke(this, args);
        }
    }
}
