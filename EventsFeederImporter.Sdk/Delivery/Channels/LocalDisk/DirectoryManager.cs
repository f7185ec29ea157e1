/*
 * Tracks how many bytes the files in the local-disk folder take up and deletes the oldest files
 * when the total passes the configured maximum. Start subscribes to FileNameBuilder.NewFile and
 * measures the folder once. After that, each NewFile event measures it again. A file counts as
 * older when its name sorts ordinally before the name of the file currently being written, so the
 * file in progress is left out of the size. Deletion walks files in ascending path order until
 * just over a tenth of the maximum has been removed.
 */
using EventsFeederImporter.Sdk.Serialization;
using System;
using System.IO;
using System.Linq;
using Serilog;

namespace EventsFeederImporter.Sdk.Delivery.Channels.LocalDisk
{
    /// <summary>
    ///     The goal of this class is to remove older files when the directory has reached its maximum size in bytes.
    ///     The size of the directory should be ~10% less than the specified.
    /// </summary>
    public class DirectoryManager
    {
        /// <summary>
        /// Static, so NewFile handling is serialised across all DirectoryManager instances in the
        /// process.
        /// </summary>
        private static readonly object LockObject = new object();

        private readonly LocalDiskChannelConfiguration _configuration;
        private readonly long _maxDirectorySizeInBytes;
        private readonly FileNameBuilder _fileNameBuilder;
        private readonly IDirectoryAccessor _directoryAccessor;
        private readonly Func<string, IFileAccessor> _fileAccessorFactory;
        /// <summary>
        /// Last measured total of the older files. It is only written under the lock, or during
        /// Start.
        /// </summary>
        private long _sizeInBytes;
        /// <summary>
        /// Path of the file most recently reported as current, used as the cut-off for what counts
        /// as older.
        /// </summary>
        private string _lastNewFileNotified;
        /// <summary>
        /// Set while DeleteOldFiles runs, so a measurement in progress does not start a second
        /// deletion pass.
        /// </summary>
        private bool _deleting;

        private readonly ILogger _log = Serilog.Log.Logger;
        public DirectoryManager(
            LocalDiskChannelConfiguration configuration,
            FileNameBuilder fileNameBuilder,
            IDirectoryAccessor directoryAccessor,
            Func<string, IFileAccessor> fileAccessorFactory)
        {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _maxDirectorySizeInBytes = _configuration.DirectoryMaxSizeInMb.ToBytes();
            _fileNameBuilder = fileNameBuilder ?? throw new ArgumentNullException(nameof(fileNameBuilder));
            _directoryAccessor = directoryAccessor ?? throw new ArgumentNullException(nameof(directoryAccessor));
            _fileAccessorFactory = fileAccessorFactory;
        }

        public decimal SizeInMb => _sizeInBytes.ToMegaBytes();

        /// <summary>
        /// The handler is attached before the first measurement, so a file switch during startup
        /// still gets counted.
        /// </summary>
        public void Start()
        {
            _log.PVerbose();
            _fileNameBuilder.NewFile += OnFileNameBuilderNewFile;
            GetOldFilesSize();
        }

        /// <summary>
        /// Sums the lengths of files that sort before the current file. With current "b.log" and
        /// files "a.log", "b.log" and "c.log", only "a.log" is counted. It also stores the current
        /// path in _lastNewFileNotified as a side effect.
        /// </summary>
        private long GetCurrentSize()
        {
            _log.PVerbose();
            _lastNewFileNotified = _fileNameBuilder.GetSafeCurrentFilePath();
            return _directoryAccessor.EnumerateFiles(_configuration.FullPath)
                 .Where(filePath => FileOlderThan(Path.GetFileName(_lastNewFileNotified), filePath))
                .Select(filePath => _fileAccessorFactory(filePath))
                .Aggregate(0L, (counter, fileAccessor) => counter + fileAccessor.Length);
        }

        private void GetOldFilesSize()
        {
            _log.PVerbose();
            _lastNewFileNotified = _fileNameBuilder.GetSafeCurrentFilePath();
            var directorySizeInBytes = _directoryAccessor.EnumerateFiles(_configuration.FullPath)
                .Where(filePath => FileOlderThan(Path.GetFileName(_lastNewFileNotified), filePath))
                .Select(filePath => _fileAccessorFactory(filePath))
                .Aggregate(0L, (counter, fileAccessor) => counter + fileAccessor.Length);

            AddBytes(directorySizeInBytes);
        }

        /// <summary>
        /// Runs under the lock. It measures the folder first, which updates _lastNewFileNotified
        /// through GetCurrentSize, and then records the new file's name as the latest.
        /// </summary>
        private void OnFileNameBuilderNewFile(object sender, NewFileEventArgs args)
        {
            _log.PVerbose();
            lock (LockObject)
            {
                if (!string.IsNullOrWhiteSpace(_lastNewFileNotified))
                {
                    AddBytes(_fileAccessorFactory(_lastNewFileNotified).Length);
                }
 
                _lastNewFileNotified = args.FileName;
            }
        }

        /// <summary>
        /// The total is always measured again from disk through GetCurrentSize. When it exceeds the
        /// maximum, a tenth of the maximum becomes the deletion target, so a 100 MB limit deletes
        /// at least 10 MB.
        /// </summary>
        private void AddBytes(long bytes)
        {
            _log.PVerbose();
            _sizeInBytes = GetCurrentSize();
            
            _log.PInfo($"[{GetType().Name}] Estimated size in directory [{_configuration.FullPath}]: {SizeInMb} MB");

            if (_sizeInBytes > _maxDirectorySizeInBytes && !_deleting)
            {
                _deleting = true;
                DeleteOldFiles(_maxDirectorySizeInBytes / 10);
            }
        }

        private static bool FileOlderThan(string currentFileName, string filePath)
        {
            Serilog.Log.Logger.PVerbose();
            var fileName = Path.GetFileName(filePath);
            // Ordinal comparison of file names only. "2.log" is older than "10.log" only if the
            // names sort that way byte by byte, which here they do not.
            return string.CompareOrdinal(currentFileName, fileName) > 0;
        }

        /// <summary>
        /// Deletes files in ascending path order until strictly more than bytesToDelete has been
        /// removed. With a 10 MB target and three 4 MB files, all three are deleted, because 8 MB
        /// does not yet exceed 10. A file that throws IOException is logged and skipped, and its
        /// bytes are not counted.
        /// </summary>
        private void DeleteOldFiles(long bytesToDelete)
        {
            _log.PVerbose();
            var ascendingOrderedFiles = _directoryAccessor.EnumerateFiles(_configuration.FullPath).OrderBy(x => x);
            var deletedFileBytes = 0L;
            foreach (var file in ascendingOrderedFiles)
            {
                var fileAccessor = _fileAccessorFactory(file);
                // The length is read before Delete because a deleted file has no length left to
                // read.
                var fileLength = fileAccessor.Length;

                try
                {
                    fileAccessor.Delete();
                    deletedFileBytes += fileLength;

                    _log.PInfo($"[{GetType().Name}] Deleting file {file}");

                    if (deletedFileBytes > bytesToDelete)
                    {
                        break;
                    }
                }
                catch (IOException ex)
                {
                    _log.PError($"[{GetType().Name}] Error deleting file {file}: {ex.Message}", ex);
                }
            }

            // Lowers the tracked total by what was actually removed, then clears the flag so that
            // a later measurement can start another pass.
            _sizeInBytes -= deletedFileBytes;
            _deleting = false;
        }
    }
}
