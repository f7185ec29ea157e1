/*
 * Delivery channel that appends each batch of events as text lines to a file on local disk. Before
 * each write the file path comes from the FileNameBuilder, which may roll to a new file by time
 * window or size. A DirectoryManager built on the same configuration is started when the channel
 * is constructed. Concurrent deliveries on one channel are serialized by a write lock held only
 * around the append.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Panda.Trazes;
using Serilog;

namespace EventsFeederImporter.Sdk.Delivery.Channels.LocalDisk
{
    public class LocalDiskChannel : Channel
    {
        /// <summary>
        /// Only the write side is used here, so it acts as an exclusive lock per channel instance.
        /// </summary>
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();
        private readonly FileNameBuilder _fileNameBuilder;
        private readonly ILogger _log;

        private DirectoryManager _directoryManager;

        public LocalDiskChannel(
            string name,
            LocalDiskChannelConfiguration configuration,
            FileNameBuilder fileNameBuilder,
            DirectoryManager directoryManager)
            : base(name)
        {
            Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _fileNameBuilder = fileNameBuilder ?? throw new ArgumentNullException(nameof(fileNameBuilder));
            _directoryManager = directoryManager ?? throw new ArgumentNullException(nameof(directoryManager));

            // Started in the constructor, so creating the channel is enough to activate the
            // manager.
            _directoryManager.Start();

            _log = Serilog.Log.Logger;
        }

        public LocalDiskChannelConfiguration Configuration { get; }

        public override void TraceConfiguration()
        {
            _log.Information($"Channel: [{Name}] of type [{GetType().Name}]");
            _log.Information($"  FullPath: {Configuration.FullPath}");
            _log.Information($"  FileExtension: {Configuration.FileExtension}");
            // Logs the raw split format as configured, e.g. "15m", not the parsed mode.
            _log.Information($"  FileSplitFormat: {Configuration.OriginalFileSplitFormat}");
            _log.Information($"  FileSizeLimitInBytes: {Configuration.FileSizeLimitInBytes}");
            _log.Information($"  DirectoryMaxSizeInMB: {Configuration.DirectoryMaxSizeInMb}");
        }

        protected override void DeliverEventsCore(IReadOnlyCollection<string> events)
        {
            _log.Information(GetType().Name);
            
            // Write lines to file
            TRACE?.Verbose(new { events }, _log);

            // Checked on every batch, so a directory removed while running is recreated before the
            // next write.
            var current = new DirectoryInfo(Configuration.FullPath);

            if (!current.Exists)
            {
                _log.Information($"    [{Name}]-[{GetType().Name}] Creating the directory [{Configuration.FullPath}]");

                current.Create();
            }

            // Resolved before the lock is taken, and this call can raise NewFile. The size check
            // happens before the append, so a file can exceed FileSizeLimitInBytes by the last
            // batch written to it.
            var currentFile = _fileNameBuilder.GetCurrentFilePath();

            TRACE?.Verbose($"[{GetType().Name}] Getting write lock on file {currentFile}...", _log);

            _lock.EnterWriteLock();

            try
            {
                TRACE?.Verbose($"[{GetType().Name}] Adding content to file {currentFile}...", _log);

                // Creates the file if it is absent and writes each event followed by a line
                // terminator.
                File.AppendAllLines(currentFile, events);

                TRACE?.Verbose($"    [{Name}]-[{GetType().Name}] Events written to file [{currentFile}]", _log);
            }
            catch(Exception ex)
            {
                TRACE?.Error($"[{GetType().Name}] The following error has found while writting to file {currentFile}: {ex.Message}");
                // Rethrown after tracing so the caller sees the failure, while the finally block
                // still releases the lock.
                throw;
            }
            finally
            {
                _lock.ExitWriteLock();

                TRACE?.Verbose($"[{GetType().Name}] Releasing write lock on file {currentFile}...", _log);
            }
        }
        
        
    }
}
