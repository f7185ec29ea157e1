/*
 * Wraps one file path so callers can read the file's current size and delete it. A missing file
 * reports a length of zero instead of throwing.
 */
using Serilog;
using System.IO;

namespace EventsFeederImporter.Sdk.Delivery.Channels.LocalDisk
{
    public sealed class FileInfoFileAccessor : IFileAccessor
    {
        private readonly FileInfo _fileInfo;

        public FileInfoFileAccessor(string filePath)
        {
            System.Traze.PVerbose(Log.Logger, new { filePath });
            _fileInfo = new FileInfo(filePath);
        }

        public long Length
        {
            get
            {
                // A file that doesn't exist yet counts as empty, so it can never exceed a size
                // limit.
                if (!_fileInfo.Exists)
                    return 0;
                return _fileInfo.Length;
            }
        }

        public void Delete()
        {
            System.Traze.PVerbose(Log.Logger);
            _fileInfo.Delete();
        }
    }
}
