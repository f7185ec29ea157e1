/*
 * Wraps a FileInfo for one path so callers can read the file's size and delete it, with a missing
 * file reporting length 0 instead of throwing.
 */
using System.IO;
using Panda.Trazes;

namespace EventsFeederImporter.Sdk.Delivery.Channels.LocalDisk
{
    public sealed class FileInfoFileAccessor : IFileAccessor
    {
        private readonly FileInfo _fileInfo;

        public FileInfoFileAccessor(string filePath)
        {
            TRACE.Verbose(new { filePath });

            _fileInfo = new FileInfo(filePath);
        }

        public long Length
        {
            get
            {
                // FileInfo.Length throws FileNotFoundException for a missing file, hence the
                // check.
                if (!_fileInfo.Exists)
                {
                    return 0L;
                }

                return _fileInfo.Length;
            }
        }

        public void Delete()
        {
            TRACE.Verbose();

            _fileInfo.Delete();
        }
    }
}
