/*
 * Thin wrapper over Directory.EnumerateFiles, so that directory listing goes through
 * IDirectoryAccessor and can be replaced.
 */
using System.Collections.Generic;
using System.IO;

namespace EventsFeederImporter.Sdk.Delivery.Channels.LocalDisk
{
    public sealed class DirectoryAccessor : IDirectoryAccessor 
    {
        public IEnumerable<string> EnumerateFiles(string directoryPath)
        {
            return Directory.EnumerateFiles(directoryPath);
        }
    }
}
