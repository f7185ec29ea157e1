using System.Collections.Generic;
using System.IO;
namespace EventsFeederImporter.Sdk.Delivery.Channels.LocalDisk {
    /// <summary>
    /// A <see cref="IDirectoryAccessor"/> thar wrapes <see cref="Directory"/>.
    /// </summary>
    public sealed class DirectoryAccessor:IDirectoryAccessor {
        /// <summary>
        /// Gets a collection of files contained in a specific directoryPath.
        /// </summary>
        public IEnumerable<string> EnumerateFiles(string directoryPath) {
           // Enumeration is lazy, so a missing directory throws when iterated, not here.
           return  Directory.EnumerateFiles(directoryPath);
        }
    }
}
