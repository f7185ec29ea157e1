/*
 * Tracks how many bytes the completed files in the channel directory take and deletes the oldest
 * files once that total passes the configured maximum. Start subscribes to the file name builder's
 * NewFile event and takes a first measurement. Each NewFile event then triggers a recount, because
 * the file that was just closed now counts as old. A file counts as old when its name sorts before
 * the current file's name, so deletion also goes in name order. Start must be called before any
 * tracking or cleanup happens.
 */
using System;
using System.IO;
using System.Linq;
using Serilog;

namespace EventsFeederImporter.Sdk.Delivery.Channels.LocalDisk {
    /// <summary>
    /// Manages disk usage in a directory where files are being created. 
    /// </summary>
    public class DirectoryManager {
        /// <summary>
        /// Static, so one lock is shared by every DirectoryManager instance, not just this one.
        /// </summary>
        private static readonly object LockObject=new object();
        private readonly LocalDiskChannelConfiguration _configuration;
        private readonly long _maxDirectorySizeInBytes;
        private readonly FileNameBuilder _fileNameBuilder;
        private readonly IDirectoryAccessor _directoryAccessor;
        private readonly Func<string,IFileAccessor> _fileAccessorFactory;
        private readonly ILogger _log=Serilog.Log.Logger;

        /// <summary>
        /// Bytes in completed files; it is updated by AddBytes and reduced by DeleteOldFiles.
        /// </summary>
        private long _sizeInBytes;
        /// <summary>
        /// Path of the file currently being written, which is excluded from the size count.
        /// </summary>
        private string _lastNewFileNotified;
        /// <summary>
        /// Keeps a second cleanup from starting while one is still running; it is cleared at the
        /// end of DeleteOldFiles.
        /// </summary>
        private bool _deleting;

        /// <summary>
        /// Initializes new instances for <see cref="DirectoryManager"/> class.
        /// </summary>
        public DirectoryManager(LocalDiskChannelConfiguration configuration,
                                FileNameBuilder fileNameBuilder,
                                IDirectoryAccessor directoryAccessor,
                                Func<string,IFileAccessor> fileAccessorFactory) {
            _configuration=configuration??throw new ArgumentNullException(nameof(configuration));
            _maxDirectorySizeInBytes=_configuration.DirectoryMaxSizeInMb.ToBytes();
            _fileNameBuilder=fileNameBuilder??throw new ArgumentNullException(nameof(fileNameBuilder));
            _directoryAccessor=directoryAccessor??throw new ArgumentNullException(nameof(directoryAccessor));
            _fileAccessorFactory=fileAccessorFactory;
        }

        /// <summary>
        /// Gets the current directory size.
        /// </summary>
        public decimal SizeInMb {
            get {
                return _sizeInBytes.ToMegaBytes();
            }
        }

        /// <summary>
        /// Starts managing disk usage.
        /// </summary>
        public void Start() {
            _log.PVerbose();
            _fileNameBuilder.NewFile+=OnFileNameBuilderNewFile;
            GetOldFilesSize();
        }

        /// <summary>
        /// Sums the lengths of the files whose names sort before the current file, first refreshing
        /// the current path from the builder.
        /// </summary>
        private long GetCurrentSize() {
            _log.PVerbose();
            _lastNewFileNotified=_fileNameBuilder.GetSafeCurrentFilePath();

            // With the current file "c.log", the files "a.log" and "b.log" are summed, while
            // "c.log" and "d.log" are not.
            return _directoryAccessor.EnumerateFiles(_configuration.FullPath)
                                     .Where(filePath=>FileOlderThan(Path.GetFileName(_lastNewFileNotified),filePath))
                                     .Select(filePath=>_fileAccessorFactory(filePath)).Aggregate(0L,(counter,fileAccessor) => counter+fileAccessor.Length);
        }

        /// <summary>
        /// Makes the first measurement at Start; the total lands in _sizeInBytes through AddBytes.
        /// </summary>
        private void GetOldFilesSize() {
            _log.PVerbose();
            _lastNewFileNotified=_fileNameBuilder.GetSafeCurrentFilePath();

            var oldFilesSizeInBytes=_directoryAccessor.EnumerateFiles(_configuration.FullPath)
                                     .Where(filePath=>FileOlderThan(Path.GetFileName(_lastNewFileNotified),filePath))
                                     .Select(filePath=>_fileAccessorFactory(filePath))
                                     .Aggregate(0L,(counter,fileAccessor) => counter+fileAccessor.Length);
            
            AddBytes(oldFilesSizeInBytes);
        }

        /// <summary>
        /// Raised when the builder moves to a new file, so the file recorded earlier has just been
        /// completed.
        /// </summary>
        private void OnFileNameBuilderNewFile(object sender,NewFileEventArgs args) {
            _log.PVerbose();
            lock(LockObject) {
                if (!string.IsNullOrWhiteSpace(_lastNewFileNotified)) {
                    var lastNewFile=_fileAccessorFactory(_lastNewFileNotified);
                    AddBytes(lastNewFile.Length);
                }
                // This is set after AddBytes because GetCurrentSize overwrites the field with the
                // builder's path; the event's file name is the value that stays.
                _lastNewFileNotified=args.FileName;
            }
        }

        private void AddBytes(long bytes) {
            _log.PVerbose();
            // The total is recounted from the directory listing, so it is not built up from the
            // bytes argument.
            _sizeInBytes=GetCurrentSize();
            _log.PInfo($"[{GetType().Name}] Estimated size in directory [{_configuration.FullPath}]: {SizeInMb} MB");
            if (_sizeInBytes>_maxDirectorySizeInBytes) {
                if (!_deleting) {
                    _deleting=true;
                    // Aims to free a tenth of the maximum: with a 100 MB limit, files are deleted
                    // until more than 10 MB is gone.
                    DeleteOldFiles(_maxDirectorySizeInBytes/10L);//delete the old files to free 10% space
                }
            }
        }

        /// <summary>
        /// Uses an ordinal comparison, so name order alone, and not timestamps, decides age.
        /// </summary>
        private static bool FileOlderThan(string currentFileName,string filePath) {
            Log.Logger.PVerbose();
            var fileName=Path.GetFileName(filePath);
            return (string.CompareOrdinal(currentFileName,fileName)>0);
        }

        private void DeleteOldFiles(long bytesToDelete) {
            _log.PVerbose();
            // Ordinal name order puts the oldest files first, matching FileOlderThan.
            var filesToDelete=_directoryAccessor.EnumerateFiles(_configuration.FullPath).OrderBy(x => x);
            long counter=0;
            foreach(var fileToDelete in filesToDelete) {
                var fileAccessor=_fileAccessorFactory(fileToDelete);
                var fileLength=fileAccessor.Length;
                try {
                    fileAccessor.Delete();
                    counter+=fileLength;
                    _log.PInfo($"[{GetType().Name}] Deleting file {fileToDelete}");
                    // The check comes after each deletion, so the last file removed may push the
                    // freed space past the target.
                    if (counter>bytesToDelete) {
                        break; // break an foreach                  
                    }
                } catch(IOException ex) {
                    // A file that cannot be deleted is skipped and its length is not counted as
                    // freed.
                    _log.PError($"[{GetType().Name}] Error deleting file {fileToDelete}: {ex.Message}",ex);
                }
            }
            // The estimate is lowered by the freed bytes only, without a recount.
            _sizeInBytes-=counter;
            _deleting=false;
        }
    }
}
