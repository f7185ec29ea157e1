using System.Collections.Generic;

namespace EventsFeederImporter.Sdk.Delivery.Channels.LocalDisk
{
    /// <summary>
    /// Abstracts directory listing so the local disk channel can be exercised without touching the
    /// file system; the exceptions listed are those an implementation passes on.
    /// </summary>
    public interface IDirectoryAccessor
    {
        /// <summary>
        /// Returns an enumerable collection of file names in a specified directory.
        /// </summary>
        /// <param name="directoryPath">The relative or absolute path to the directory to search. This string is not case-sensitive.</param>
        /// <returns>An enumerable collection of the full names (including paths) for the files in the directory specified by <paramref name="directoryPath"/>.</returns>
        /// <exception cref="T:System.ArgumentException">
        ///     <paramref name="directoryPath"></paramref> is a zero-length string, contains only white space, or contains one or more invalid characters as defined by <see cref="F:System.IO.Path.InvalidPathChars"></see>.
        /// </exception>
        /// <exception cref="T:System.ArgumentNullException">
        ///     <paramref name="directoryPath"></paramref> is null.
        /// </exception>
        /// <exception cref="T:System.IO.DirectoryNotFoundException">The specified <paramref name="directoryPath">directory</paramref> was not found.</exception>
        /// <exception cref="T:System.IO.IOException"><paramref name="directoryPath"></paramref> is a file name.
        /// -or-A network error has occurred.</exception>
        /// <exception cref="T:System.UnauthorizedAccessException">The caller does not have the required permission.</exception>
        /// <exception cref="T:System.IO.PathTooLongException">The specified path, file name, or both exceed the system-defined maximum length. For example, on Windows-based platforms, paths must be less than 248 characters, and file names must be less than 260 characters.</exception>
        IEnumerable<string> EnumerateFiles(string directoryPath);
    }
}
