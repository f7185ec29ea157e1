/*
 * Writes each batch of event lines to the file chosen by the FileNameBuilder, inside the
 * configured directory. A delivery first makes sure the directory exists. It then asks the builder
 * for the current path, which may roll over to a new file, and appends the lines under a write
 * lock. The DirectoryManager is started when the channel is constructed.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace EventsFeederImporter.Sdk.Delivery.Channels.LocalDisk
{
    public class LocalDiskChannel : Channel
    {
        private readonly FileNameBuilder _fileNameBuilder;
        /// <summary>
        /// A per-instance lock taken only in write mode, so appends from this channel never
        /// interleave. It does not coordinate with other channels or processes.
        /// </summary>
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();
        private readonly ILogger _log;
        private DirectoryManager _directoryManager;

        public LocalDiskChannelConfiguration Configuration { get; }

        public LocalDiskChannel(string name, LocalDiskChannelConfiguration configuration,
            FileNameBuilder fileNameBuilder, 
            DirectoryManager directoryManager) 
            : base(name)
        {
            Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _fileNameBuilder = fileNameBuilder ?? throw new ArgumentNullException(nameof(fileNameBuilder));
            _directoryManager = directoryManager ?? throw new ArgumentNullException(nameof(directoryManager));
            // Started during construction, before any delivery runs.
            _directoryManager.Start();
            _log = Log.Logger;
        }

        public override void TraceConfiguration()
        {
            System.Traze.PInfo(_log, $"Channel: [{Name}] of type [{GetType().Name}]", nameof(TraceConfiguration));
            System.Traze.PInfo(_log, $"  FullPath: {Configuration.FullPath}", nameof(TraceConfiguration));
            System.Traze.PInfo(_log, $"  FileExtension: {Configuration.FileExtension}", nameof(TraceConfiguration));
            System.Traze.PInfo(_log, $"  FileSplitFormat: {Configuration.OriginalFileSplitFormat}", nameof(TraceConfiguration));
            System.Traze.PInfo(_log, $"  FileSizeLimitInBytes: {Configuration.FileSizeLimitInBytes}", nameof(TraceConfiguration));
            System.Traze.PInfo(_log, $"  DirectoryMaxSizeInMB: {Configuration.DirectoryMaxSizeInMb}", nameof(TraceConfiguration));
        }

        protected override void DeliverEventsCore(IReadOnlyCollection<string> events)
        {
            System.Traze.PInfo(_log, GetType().Name, nameof(DeliverEventsCore)); 
            System.Traze.PVerbose(_log, new { events });

            // Checked on every batch, so a directory removed between deliveries is created again.
            var directoryInfo = new DirectoryInfo(Configuration.FullPath);
            if (!directoryInfo.Exists)
            {
                System.Traze.PInfo(_log, $"    [{Name}]-[{GetType().Name}] Creating the directory [{Configuration.FullPath}]", nameof(DeliverEventsCore));
                directoryInfo.Create();
            }

            // The path is resolved outside the write lock. This call may start a new file and
            // raise NewFile.
            var path = _fileNameBuilder.GetCurrentFilePath();


            System.Traze.PVerbose(_log,$"[{GetType().Name}] Getting write lock on file {path}...", nameof(DeliverEventsCore));
            _lock.EnterWriteLock();
            try
            {
                System.Traze.PVerbose(_log, $"[{GetType().Name}] Adding content to file {path}...", nameof(DeliverEventsCore));
                // Creates the file if it is missing and writes each event followed by a newline.
                File.AppendAllLines(path, events);
                System.Traze.PVerbose(_log, $"    [{Name}]-[{GetType().Name}] Events written to file [{path}]", nameof(DeliverEventsCore));
            }
            catch (Exception e)
            {
                System.Traze.PError(_log, $"[{GetType().Name}] The following error has found while writting to file {path}: {e.Message}", null, nameof(DeliverEventsCore));
                // The error is logged, then rethrown with its original stack, so the caller still
                // sees the failure.
                throw;
            }
            finally
            {
                // Released in finally, so a failed write never leaves the lock held.
                _lock.ExitWriteLock();
                System.Traze.PVerbose(_log, $"[{GetType().Name}] Releasing write lock on file {path}...", nameof(DeliverEventsCore));
            }
        }
    }
}
